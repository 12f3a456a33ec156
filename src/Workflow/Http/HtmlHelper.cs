namespace CrawlerLib.Engine.Workflow.Http
{
    using System;
    using HtmlAgilityPack;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Web;
    using System.Text;

    /// <summary>
    /// HTML helper. Handles extraction of text from html without reflecting html tags. Interprets table as tab-delimited columns
    /// So in contrast to typical html-parsing functions the output html document to read is still visually similar to the html docs in a browser.
    /// Especially usefull for text-mining of bots (it was quite a challenge to produce such an output from html source better suited for browsers ...)
    /// </summary>
    [Obfuscation(Exclude = true)]
    public static class HtmlHelper
    {
        /// <summary>
        /// Gets html/body inner text fragments of an html document
        /// </summary>
        /// <returns>A string array of text fragments, can be concatenated</returns>
        /// <param name="document">Document.</param>
        public static string[] GetHtmlTextFragments(HtmlDocument document)
        {
            // Only a body directly under html is found; a document without it throws.
            var body = document.DocumentNode.SelectSingleNode("./html/body");
            if (body != null)
            {
                // Class names hidden by the page's style blocks are collected once up front and
                // applied to every node.
                var notDisplayedClasses = GetNotDisplayedClasses(document);
                var textFragments = new List<string>();
                ExtractHtmlTextFragments(body, textFragments, notDisplayedClasses);
                return textFragments.ToArray();
            }
            throw new InvalidOperationException("Html has no body element (<html><body>)");
        }

        /// <summary>
        /// Concatenate the text fragments retrieved with GetHtmlTextFragments
        /// </summary>
        /// <returns>The text from fragments.</returns>
        /// <param name="fragments">Fragments.</param>
        public static string GetTextFromFragments(string[] fragments)
        {
            var buf = new StringBuilder();
            foreach (var fragment in fragments)
            {
                buf.Append(fragment);
            }
            return buf.ToString();
        }

        /// <summary>
        /// Removes comments recursively, throws on too deeply nested html.
        /// </summary>
        /// <param name="node">Node.</param>
        public static void RemoveComments(HtmlNode node)
        {
            RemoveCommentsInternal(node, 0);
        }

        /// <summary>
        /// Extracts the html text fragments.
        /// </summary>
        /// <param name="node">Node.</param>
        /// <param name="textFragments">Text fragments.</param>
        /// <param name="notDisplayedClasses">Not displayed css classes.</param>
        private static void ExtractHtmlTextFragments(HtmlNode node, List<string> textFragments, HashSet<string> notDisplayedClasses)
        {
            var doExclude = false;
            var styleAttribute = node.Attributes["style"];
            if (styleAttribute != null)
            {
                // Only the two exact spellings are matched; display:none with other spacing or
                // !important before it is not seen as hidden.
                var value = styleAttribute.Value.Trim().ToLower();
                if (value.Contains("display:none") || value.Contains("display: none"))
                {
                    doExclude = true;
                }
            }
            var classAttribute = node.Attributes["class"];
            // Each of the element's class names is compared, so "a hidden" is excluded by a rule
            // for "hidden".
            if (classAttribute != null && notDisplayedClasses.Overlaps(classAttribute.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))) {
                doExclude = true;
            }
            string suffix = null;
            switch (node.Name.ToLower())
            {
                case "style":
                case "script":
                case "#comment":
                    {
                        doExclude = true;
                    }
                break;

                // Block-like elements end with a line break; cells and options end with a tab, so
                // tables come out as tab-separated rows.
                case "br":
                case "p":
                case "tr":
                case "li":
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                case "h7":
                case "fieldset":
                case "select":
                case "input":
                    {
                        suffix = "\n";
                        break;
                    }
                case "td":
                case "option":
                case "legend":
                case "label":
                    {
                        suffix = "\t";
                        break;
                    }
            }

            // Excluded nodes drop their whole subtree, including any suffix.
            if (doExclude)
            {
                return;
            }

            // Text is taken only from leaves, so every fragment comes from one node and nothing is
            // counted twice.
            if (node.ChildNodes != null && node.ChildNodes.Count > 0)
            {
                foreach (var child in node.ChildNodes)
                {
                    ExtractHtmlTextFragments(child, textFragments, notDisplayedClasses);
                }
            }
            else
            {
                var text = node.InnerText;
                // Whitespace-only leaves are skipped; decoding before trimming lets entity spaces
                // be removed too.
                if (!string.IsNullOrWhiteSpace(text)) { 
                    //decode html value
                    text = HttpUtility.HtmlDecode(text);
                    textFragments.Add(text.Trim());
                }
            }
            if (suffix != null)
            {
                textFragments.Add(suffix);
            }
        }

        /// <summary>
        /// Gets CSS class names with display:none
        /// </summary>
        /// <param name="document">Document.</param>
        private static HashSet<string> GetNotDisplayedClasses(HtmlDocument document)
        {
            var notDisplayedClasses = new HashSet<string>();
            var styleNodes = document.DocumentNode.SelectNodes(".//style");
            if (styleNodes != null)
            {
                foreach (var styleNode in styleNodes)
                {
                    var styleContents = styleNode.InnerText.Trim();
                    // Splitting on '.' treats every dot as a class start; text before a '{' in
                    // each piece is taken as the class name, e.g. ".x{display:none}" gives "x".
                    var cssClassStyleBlocks = styleContents.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var cssClassStyle in cssClassStyleBlocks)
                    {
                        if (cssClassStyle.ToLower().Contains("display:none") || cssClassStyle.ToLower().Contains("display: none"))
                        {
                            var indexBlockBegin = cssClassStyle.IndexOf('{');
                            // Greater than zero, not zero or more: a piece starting with '{' has
                            // no name and is skipped.
                            if (indexBlockBegin > 0)
                            {
                                var className = cssClassStyle.Substring(0, indexBlockBegin).Trim();
                                if (!notDisplayedClasses.Contains(className))
                                { 
                                    notDisplayedClasses.Add(className);
                                }
                            }
                        }
                    }
                }
            }
            return notDisplayedClasses;
        }

        /// <summary>
        /// Removes the comments within the specified node.
        /// </summary>
        /// <param name="node">Node.</param>
        /// <param name="depth">Depth.</param>
        private static void RemoveCommentsInternal(HtmlNode node, int depth) {
            // The root counts as depth 1; a 257th level throws, which bounds the recursion.
            depth++;
            //catch too deep structures
            if (depth > 256)
            {
                throw new InvalidOperationException("Nesting of HTML too deep");
            }

            // Children are copied first because removing a comment alters node.ChildNodes during
            // the loop.
            var children = new List<HtmlNode>(node.ChildNodes);
            foreach (var child in children)
            {
                RemoveCommentsInternal(child, depth);
            }
            if (node.NodeType == HtmlNodeType.Comment)
            {
                //remove the entire comment, not only its contents element
                node.ParentNode.RemoveChild(node);
                return;
            }
        }
    }
}
