using System.Runtime.CompilerServices;

// The tests check the App's internal policies (the enums they use are internal).
[assembly: InternalsVisibleTo("Cydatra.Tests")]
