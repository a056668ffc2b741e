// Stand-in for the host program's logging (LumosLIB.Kernel.Log): writes each entry to the console.
using System;

namespace LumosLIB.Kernel.Log
{
    public interface ILumosLog
    {
        void Info(string message);
        void Debug(string message);
        void Error(string message);
        void Error(Exception exception);
    }

    public class LumosLogger : ILumosLog
    {
        private readonly string name;

        private LumosLogger(string name)
        {
            this.name = name;
        }

        public static ILumosLog getInstance(string name) => new LumosLogger(name);

        public void Info(string message) => Write("INFO", message);
        public void Debug(string message) => Write("DEBUG", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(Exception exception) => Write("ERROR", exception.ToString());

        private void Write(string level, string message) => Console.WriteLine($"{level} [{name}] {message}");
    }
}
