using CommandLine;
using CommandLine.Text;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// The program's command line: the media file to open.
    /// </summary>
    public class CommandLineOptions
    {
        [Value(0, MetaName = "file", HelpText = "The media file to open.")]
        public string FileName { get; set; }

        public static string GetHelpText()
        {
            var result = new Parser(settings => settings.HelpWriter = null).ParseArguments<CommandLineOptions>(new[] {"--help"});
            return CommandLine.Text.HelpText.AutoBuild(result, h => h, e => e).ToString();
        }
    }

    internal static partial class MainEntryPoint
    {
        private static string FormatParsingError(Error error)
        {
            var unknownOption = error as UnknownOptionError;
            if (unknownOption != null)
                return string.Format("Unknown option '{0}'.", unknownOption.Token);
            return error.Tag.ToString();
        }
    }

    /// <summary>
    /// The three-argument form Main uses: CommandLineParser also takes a formatter for mutually
    /// exclusive option sets, which this command line has none of.
    /// </summary>
    internal static class HelpText
    {
        public static string RenderParsingErrorsText<T>(ParserResult<T> parserResult, System.Func<Error, string> formatError, int indent)
        {
            return CommandLine.Text.HelpText.RenderParsingErrorsText(parserResult, formatError, errors => string.Empty, indent);
        }
    }
}
