namespace Selvivio.Tests
{
    using System;
    using System.IO;

    /// <summary>
    /// Base of the tests that make files: each test gets a temporary folder of its own.
    /// </summary>
    public abstract class InTemporaryFolder : IDisposable
    {
        protected readonly string folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        /// <summary>
        /// What the action writes to the console.
        /// </summary>
        protected static string ConsoleOutputOf(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        /// <summary>
        /// Makes a file of that name in the folder and gives its path.
        /// </summary>
        protected string Touch(string name)
        {
            string path = Path.Combine(this.folder, name);
            File.WriteAllText(path, "stand-in");
            return path;
        }
    }
}
