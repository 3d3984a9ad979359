// Part of the host that stands in for the Godot player: lets the tests (tests/) reach the internal members of the client code compiled here.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Gnostica.Tests")]
