using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// The program's command line: the media file to open, or the media file extensions to register
    /// or unregister (IPlayerControl.RegisterMediaFileExtensions / UnregisterMediaFileExtensions),
    /// after which the program exits.
    /// </summary>
    public class CommandLineOptions
    {
        [Value(0, MetaName = "file", HelpText = "The media file to open.")]
        public string FileName { get; set; }

        [Option("register-media-file-extensions", HelpText = "Registers the given media file extensions with the player, then exits.")]
        public IEnumerable<string> RegisterMediaFileExtensions { get; set; }

        [Option("unregister-media-file-extensions", HelpText = "Unregisters the given media file extensions, then exits.")]
        public IEnumerable<string> UnregisterMediaFileExtensions { get; set; }

        public static string GetHelpText()
        {
            var result = new Parser(settings => settings.HelpWriter = null).ParseArguments<CommandLineOptions>(new[] {"--help"});
            return CommandLine.Text.HelpText.AutoBuild(result, h => h, e => e).ToString();
        }
    }

    internal static partial class MainEntryPoint
    {
        /// <summary>
        /// One line per parsing error, in CommandLineParser's own wording. Help and version requests
        /// stop processing and never reach here.
        /// </summary>
        private static string FormatParsingError(Error error)
        {
            return SentenceBuilder.Create().FormatError(error);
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
