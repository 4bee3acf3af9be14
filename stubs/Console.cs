// Stand-in for the console of the message bus library, which no registry serves: it writes to
// the process console. See README.md.
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    ///     Writes lines to the process console.
    /// </summary>
    public static class Console
    {
        /// <summary>
        ///     Writes an empty line.
        /// </summary>
        public static void WriteLine()
        {
            System.Console.WriteLine();
        }

        /// <summary>
        ///     Writes a line.
        /// </summary>
        /// <param name="value">Text of the line</param>
        public static void WriteLine(string value)
        {
            System.Console.WriteLine(value);
        }

        /// <summary>
        ///     Writes a formatted line.
        /// </summary>
        /// <param name="format">Composite format string</param>
        /// <param name="args">Values to format</param>
        public static void WriteLine(string format, params object[] args)
        {
            System.Console.WriteLine(format, args);
        }
    }
}
