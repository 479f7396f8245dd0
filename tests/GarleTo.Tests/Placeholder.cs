using Xunit;
namespace GarleTo.Tests { public class Probe { [Fact] public void Runs() { Assert.Equal(0, GarleTo.DataJson.Long(null, "x")); } } }
