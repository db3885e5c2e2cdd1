// Stand-in: a small working replacement for Actipro's MaskedTextBox, which no registry here
// serves. It is a plain TextBox with the prompt character that the library reads.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/editors", "ActiproSoftware.Windows.Controls.Editors")]

namespace ActiproSoftware.Windows.Controls.Editors
{
    public class MaskedTextBox : TextBox
    {
        /// <summary>
        /// The character that stands for a position not yet typed.
        /// </summary>
        public char PromptChar { get; set; } = '_';
    }
}
