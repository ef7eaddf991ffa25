using System.Diagnostics;

namespace BRADEDEX.Download.Tests
{
    /// <summary>
    /// Runs the device stand-in stubs/expressg2dev on the link COM{port} in the working directory
    /// and reads the frames it prints.
    /// </summary>
    sealed class Device : IDisposable
    {
        private readonly Process _o_process;

        public Device(int port, int type = 0, int race = 0)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "expressg2dev"), $"COM{port} {type} {race}");
            start.RedirectStandardOutput = true;
            _o_process = Process.Start(start);
            Assert.StartsWith("linked", NextLine());
        }

        /// <summary>
        /// The next line the stand-in prints, such as "code 0D data 26 12 13 19 44 44".
        /// </summary>
        public String NextLine()
        {
            return _o_process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Stops the stand-in, so that no frame gets an answer.
        /// </summary>
        public void Stop()
        {
            Process.Start("kill", $"-STOP {_o_process.Id}").WaitForExit();
        }

        public void Dispose()
        {
            _o_process.Kill();
            _o_process.WaitForExit();
        }
    }
}
