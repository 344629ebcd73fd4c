using System;
using System.IO;
using Xunit;

namespace SQLPlannerSetup.Tests
{
    public class ExampleTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "deploy" + Guid.NewGuid().ToString("N"));

        public ExampleTests() { Directory.CreateDirectory(root); }

        public void Dispose() { Directory.Delete(root, true); }

        [Fact]
        public void Main_StopsBeforeTouchingFilesWhenSqlServerCannotBeReached()
        {
            string config = Path.Combine(root, "appsettings.json");
            File.WriteAllText(config, "uid=sa");

            Assert.Equal(1, Example.Main(new[] { root, "127.0.0.1,1", "sa", "pw" }));
            Assert.Equal(2, Example.Main(new[] { root }));

            Assert.Equal("uid=sa", File.ReadAllText(config));
            Assert.Equal(new[] { config }, Directory.GetFiles(root));
        }
    }
}
