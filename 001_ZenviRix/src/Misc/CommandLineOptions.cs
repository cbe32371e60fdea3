/*
 * Holds the optional URL passed on the command line as -o or --open.
 */
using CommandLine;

namespace ZenviRix.Misc
{
    public class CommandLineOptions
    {
        [Option('o', "open", Required = false,
            HelpText = "URL to open")]
        public string? URL { get; set; }
    }
}
