/*
 * Reads HTML forms parsed with HtmlAgilityPack into plain objects and rebuilds their submission
 * body. GetForms finds every form element and hands each one to GetForm. GetForm copies the form
 * attributes and walks the named input, select and textarea elements, merging elements that share
 * a name into one HtmlInput through GetOrAddInput. Each HtmlInput holds its possible Values, the
 * SelectedValues that would be sent, and the document Position of its last element.
 * GetUrlEncodedFormData then writes the selected values in Position order as a urlencoded string,
 * and callers can edit Inputs before calling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using CrawlerLib.Engine.Workflow.Http;
using HtmlAgilityPack;

namespace CrawlerLib.Engine.Workflow.Http
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class HtmlForm
    {
        #region Constructors and Destructors

        #endregion

        #region Public Properties

        public string AcceptCharset { get; set; }
        public string Action { get; set; }

        /// <summary>
        /// Gets or sets the enctype.
        /// </summary>
        /// <value>
        /// The enctype.
        /// </value>
        public string Enctype { get; set; }

        /// <summary>
        /// Keyed by the name attribute, so all elements sharing a name, such as a radio group,
        /// collect into one entry.
        /// </summary>
        public Dictionary<string, HtmlInput> Inputs = new Dictionary<string, HtmlInput>();

        /// <summary>
        /// Gets or sets the method.
        /// </summary>
        /// <value>
        /// The method.
        /// </value>
        public string Method { get; set; }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        /// <value>
        /// The target.
        /// </value>
        public string Target { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Gets the form described by the specified form node.
        /// </summary>
        /// <param name="formNode">The form node.</param>
        /// <returns></returns>
        public static HtmlForm GetForm(HtmlNode formNode)
        {
            var form = new HtmlForm();

            // A missing attribute leaves the property null rather than empty.
            form.Action = formNode.Attributes["action"]?.Value;
            form.Method = formNode.Attributes["method"]?.Value;
            form.Enctype = formNode.Attributes["enctype"]?.Value;
            form.Target = formNode.Attributes["target"]?.Value;
            form.AcceptCharset = formNode.Attributes["accept-charset"]?.Value;

            // The relative path takes only descendants of this form, in document order, which is
            // the order Position follows.
            HtmlNodeCollection inputNodes = formNode.SelectNodes(".//input | .//select | .//textarea");

            if (inputNodes != null)
            {
                // Starts at -1 so the first matched element gets 0; it also advances for unnamed
                // elements, so positions may skip numbers.
                var position = -1;

                foreach (HtmlNode input in inputNodes)
                {
                    position++;

                    HtmlAttribute nameAttribute = input.Attributes["name"];
                    HtmlAttribute valueAttribute = input.Attributes["value"];
                    string value = valueAttribute?.Value;

                    // Elements without a name attribute are left out of Inputs and so out of the
                    // encoded data.
                    if (nameAttribute != null)
                    {
                        string name = nameAttribute.Value;

                        switch (input.Name.ToLowerInvariant())
                        {
                            case "input":
                                {
                                    HtmlAttribute typeAttribute = input.Attributes["type"];
                                    // An input without a type attribute is handled as text.
                                    string type = typeAttribute != null ? typeAttribute.Value : "text";

                                    HtmlInput currentInput = form.GetOrAddInput(name);

                                    switch (type.ToLowerInvariant())
                                    {
                                        // Every radio button adds its value to the options, but
                                        // only a checked one adds it to SelectedValues; each
                                        // button overwrites Position, so the group sorts by its
                                        // last button.
                                        case "radio":
                                            currentInput.Type = "radio";
                                            currentInput.Position = position;
                                            currentInput.Values.Add(value);

                                            HtmlAttribute checkedAttribute = input.Attributes["checked"];

                                            if (checkedAttribute != null)
                                            {
                                                // only the checked value is in SelectedValues
                                                currentInput.SelectedValues.Add(value);
                                            }
                                            break;

                                        // Submit buttons only list their value as an option, so
                                        // GetUrlEncodedFormData does not send them unless a caller
                                        // selects one.
                                        case "submit":
                                            currentInput.Type = "submit";
                                            currentInput.Position = position;
                                            currentInput.Values.Add(value); // trivial
                                            break;

                                        // All other types, including hidden, text and checkbox,
                                        // keep a non-empty value attribute as selected; an empty
                                        // or missing value selects nothing.
                                        default:
                                            currentInput.Type = type;
                                            currentInput.Position = position;

                                            if (!String.IsNullOrEmpty(value))
                                            {
                                                currentInput.SelectedValues.Add(value);
                                            }
                                            break;
                                    }
                                }
                                break;

                            case "select":
                                {
                                    // Options are searched among all descendants, so options
                                    // nested inside groups are included.
                                    HtmlNodeCollection optionNodes = input.SelectNodes(".//option");

                                    HtmlInput currentInput = form.GetOrAddInput(name);

                                    currentInput.Type = "select";
                                    currentInput.Position = position;

                                    if (optionNodes != null)
                                    {
                                        foreach (HtmlNode option in optionNodes)
                                        {
                                            HtmlAttribute optionValueAttribute = option.Attributes["value"];
                                            // Without a value attribute the option's inner text is
                                            // used, so an option reading Red with no value
                                            // attribute yields Red.
                                            string optionValue = optionValueAttribute?.Value ?? option.InnerText;

                                            currentInput.Values.Add(optionValue);

                                            HtmlAttribute optionSelectedAttribute = option.Attributes["selected"];

                                            // Only the presence of the selected attribute counts,
                                            // so several selected options give a multi-valued
                                            // entry.
                                            if (optionSelectedAttribute != null)
                                            {
                                                currentInput.SelectedValues.Add(optionValue);
                                            }
                                        }
                                    }
                                }
                                break;

                            case "textarea":
                                {
                                    HtmlInput currentInput = form.GetOrAddInput(name);

                                    currentInput.Type = "textarea";
                                    currentInput.Position = position;

                                    // The textarea's content is always added as its selected
                                    // value, even when it is empty.
                                    currentInput.SelectedValues.Add(input.InnerText);
                                }
                                break;
                        }
                    }
                }
            }

            return form;
        }

        /// <summary>
        /// Gets all forms.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <returns></returns>
        public static HtmlForm[] GetForms(HtmlNode document)
        {
            List<HtmlForm> forms = new List<HtmlForm>();

            // The leading // searches the whole document the node belongs to, not just that node's
            // subtree.
            HtmlNodeCollection f = document.SelectNodes("//form");

            // No match gives a null collection, which ends up as an empty array.
            if (f != null)
            {
                foreach (HtmlNode htmlForm in f)
                {
                    forms.Add(GetForm(htmlForm));
                }
            }

            return forms.ToArray();
        }

        /// <summary>
        /// Gets or adds input and return if existing.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public HtmlInput GetOrAddInput(string name)
        {
            // Creating the entry on first use lets repeated names accumulate values in the same
            // entry.
            if (!Inputs.ContainsKey(name))
            {
                Inputs.Add(name, new HtmlInput { Name = name });
            }

            return Inputs[name];
        }

        /// <summary>
        /// Returns data of form url encoded.
        /// </summary>
        /// <returns>The form data.</returns>
        public string GetUrlEncodedFormData()
        {
            var data = new StringBuilder();

            bool first = true;

            // Sorting by Position restores document order, because enumeration order of a
            // dictionary is not something to rely on.
            foreach (var input in Inputs.Values.OrderBy(input => input.Position))
            {
                // UrlEncode turns spaces into plus signs and escapes reserved characters; with q
                // holding a b and lang selecting en and de, the result is q=a+b&lang=en&lang=de.
                var name = HttpUtility.UrlEncode(input.Name);

                // An input with no selected values contributes nothing, and one with several
                // values repeats its name once per value.
                foreach (var value in input.SelectedValues)
                {
                    var encodedValue = HttpUtility.UrlEncode(value);

                    // The first flag puts an ampersand only between pairs, never in front of the
                    // first one.
                    if (!first)
                    {
                        data.Append('&');
                    }

                    data.Append(name);
                    data.Append('=');
                    data.Append(encodedValue);

                    first = false;
                }
            }

            // Returns an empty string when nothing is selected.
            return data.ToString();
        }

        #endregion
    }
}
