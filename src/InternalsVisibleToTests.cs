// The xunit project tests the plug-in's internal rules and settings directly.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
