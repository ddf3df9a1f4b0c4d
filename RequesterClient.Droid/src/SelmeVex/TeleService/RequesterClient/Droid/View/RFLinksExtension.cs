using Markdig;
using Markdig.Helpers;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Syntax.Inlines;

namespace SelmeVex.TeleService.RequesterClient.Droid.View
{
    /// <summary>
    /// Turns the app's own deep links (rfremote://...) in message text into links, as the autolinks
    /// extension does for web addresses, so that tapping one opens the app's deep-link activity.
    /// </summary>
    public class RFLinksExtension : IMarkdownExtension
    {
        public void Setup(MarkdownPipelineBuilder pipeline)
        {
            if (!pipeline.InlineParsers.Contains<RFLinkInlineParser>())
            {
                pipeline.InlineParsers.Add(new RFLinkInlineParser());
            }
        }

        public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
        {
        }
    }

    public class RFLinkInlineParser : InlineParser
    {
        private const string Scheme = "rfremote://";

        public RFLinkInlineParser()
        {
            OpeningCharacters = new[] { 'r' };
        }

        public override bool Match(InlineProcessor processor, ref StringSlice slice)
        {
            // A link starts a word and runs to the next white space.
            if (!slice.PeekCharExtra(-1).IsWhiteSpaceOrZero() || !slice.MatchLowercase(Scheme))
            {
                return false;
            }

            var end = slice.Start;
            while (end <= slice.End && !slice.Text[end].IsWhitespace())
            {
                end++;
            }

            var url = slice.Text.Substring(slice.Start, end - slice.Start);
            var link = new LinkInline(url, string.Empty) { IsAutoLink = true };
            link.AppendChild(new LiteralInline(url));
            processor.Inline = link;
            slice.Start = end;
            return true;
        }
    }

    public static class RFLinksExtensions
    {
        public static MarkdownPipelineBuilder WithRFLinks(this MarkdownPipelineBuilder pipeline)
        {
            pipeline.Extensions.AddIfNotAlready<RFLinksExtension>();
            return pipeline;
        }
    }
}
