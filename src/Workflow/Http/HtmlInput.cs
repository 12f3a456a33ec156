using System;
using System.Collections.Generic;

namespace CrawlerLib.Engine.Workflow.Http
{
    /// <summary>
    /// A named form field. Values holds the choices offered, SelectedValues holds what will be
    /// sent.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class HtmlInput
    {
        public HtmlInput()
        {
            // -1 marks a field that never got a position from parsing, so it sorts before every
            // parsed field.
            Position = -1;
            Values = new List<string>();
            SelectedValues = new List<string>();
        }

        #region Public Methods and Operators

        public override string ToString()
        {
            return String.Format("Input {0}", Name);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the class.
        /// </summary>
        /// <value>
        /// The class.
        /// </value>
        public string Class { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the position.
        /// </summary>
        /// <value>
        /// The position.
        /// </value>
        public int Position { get; set; }

        /// <summary>
        /// Gets or sets the used value.
        /// </summary>
        /// <value>
        /// The used value.
        /// </value>
        public string SelectedValue
        {
            // Valid only while there are zero or one selected values. Multi-valued fields must use
            // SelectedValues.
            get
            {
                switch (SelectedValues.Count)
                {
                    case 0:
                        return null;

                    case 1:
                        return SelectedValues[0];

                    default:
                        throw new InvalidOperationException("SelectedValues count > 1, can't get value with single value property. Use SelectedValues.");
                }
            }
            set
            {
                switch (SelectedValues.Count)
                {
                    case 0:
                        // With nothing selected yet, setting adds the value instead of replacing
                        // one.
                        SelectedValues.Add(value);
                        break;
                    case 1:
                        SelectedValues[0] = value;
                        break;
                    default:
                        throw new InvalidOperationException("SelectedValues count > 1, can't set value with single value property. Use SelectedValues.");
                }
            }
        }

        /// <summary>
        /// The values GetUrlEncodedFormData sends, each as its own pair.
        /// </summary>
        public List<string> SelectedValues { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string Type { get; set; }

        /// <summary>
        /// The choices offered by radio buttons, select options and submit buttons. They are never
        /// sent by themselves.
        /// </summary>
        public List<string> Values { get; set; }

        #endregion
    }
}
