// The phone's screen as text: the page in view (title, menu and back, toolbar items, tabs), each
// visible view with its x:Name, kind and value, list rows rendered from their cells, then what the
// phone shows over the page (alerts, action sheets, the loading message, a camera or file request).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;
using Hooks = Phone.Screen;

namespace Phone
{
    public sealed partial class PhoneHost
    {
        private string Render()
        {
            var text = new StringBuilder();
            lock (sync)
            {
                notices.ForEach(n => text.AppendLine("! " + n));
            }
            var chain = Chain();
            var title = string.Join(" > ", chain.Select(p => p.Title).Where(t => !string.IsNullOrEmpty(t)));
            var md = chain.OfType<FlyoutPage>().LastOrDefault();
            var nav = chain.OfType<NavigationPage>().LastOrDefault();
            text.Append("== ").Append(title).Append(" ==");
            text.Append(md == null ? "" : md.IsPresented ? "  [menu open]" : "  [menu]");
            text.AppendLine(App.NavigationProxy.ModalStack.Count > 0 || nav?.StackDepth > 1 ? "  [back]" : "");
            var toolbar = chain.SelectMany(p => p.ToolbarItems).ToList();
            if (toolbar.Count > 0)
            {
                text.AppendLine("Toolbar: " + string.Join(" ", toolbar.Select(t => "[" + t.Text + "]")));
            }
            foreach (var tabs in chain.OfType<TabbedPage>())
            {
                text.AppendLine("Tabs: " + string.Join(" | ", tabs.Children.Select(t => t == tabs.CurrentPage ? "*" + t.Title + "*" : t.Title)));
            }
            if (chain.Last().IsBusy)
            {
                text.AppendLine("(busy)");
            }
            foreach (var (element, name) in Visible(chain.Last(), chain))
            {
                var line = Describe(element, name);
                if (line != null)
                {
                    text.AppendLine(line);
                }
                if (element is ListView list)
                {
                    foreach (var (row, cell) in Rows(list))
                    {
                        text.AppendLine($"  {row}.{(cell.BindingContext != null && cell.BindingContext == list.SelectedItem ? "*" : " ")} {RowText(cell)}");
                    }
                }
            }
            lock (sync)
            {
                foreach (var dialog in dialogs)
                {
                    if (dialog is AlertArguments alert)
                    {
                        text.AppendLine($"Alert \"{alert.Title}\": {alert.Message}  -> answer {string.Join(" | ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}");
                    }
                    else if (dialog is ActionSheetArguments sheet)
                    {
                        text.AppendLine($"Action sheet \"{sheet.Title}\" -> answer {string.Join(" | ", new[] { sheet.Destruction }.Concat(sheet.Buttons).Concat(new[] { sheet.Cancel }).Where(b => b != null))}");
                    }
                }
                if (fileRequest != null)
                {
                    text.AppendLine($"Waiting for a file ({fileRequest.Value.What}): file PATH | cancel");
                }
            }
            if (Hooks.Loading != null)
            {
                text.AppendLine("Loading: " + Hooks.Loading);
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// The visible elements under root in order, each with its x:Name (null when it has none),
        /// as declared by root, the views in it or owners (the pages around it).
        /// </summary>
        private static List<(Element, string)> Visible(Element root, IEnumerable<Page> owners = null)
        {
            var found = new List<(Element, string)>();
            var names = new Dictionary<object, string>();
            foreach (var owner in owners ?? Enumerable.Empty<Page>())
            {
                Name(owner, names);
            }
            void Walk(Element element)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                {
                    return;
                }
                Name(element, names);
                found.Add((element, names.TryGetValue(element, out var name) ? name : null));
                if (!(element is ListView))
                {
                    foreach (var child in element.LogicalChildren)
                    {
                        Walk(child);
                    }
                }
            }
            Walk(root);
            return found;
        }

        /// <summary>The x:Names the page (or a view class of the app) declares: its fields that hold elements.</summary>
        private static void Name(Element owner, Dictionary<object, string> names)
        {
            for (var type = owner.GetType(); type != null && type.Assembly != typeof(Element).Assembly && type.Assembly != typeof(PhoneHost).Assembly; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(owner) is Element element && !names.ContainsKey(element))
                    {
                        names[element] = field.Name.StartsWith("<") ? field.Name.Substring(1, field.Name.IndexOf('>') - 1) : field.Name;
                    }
                }
            }
        }

        /// <summary>A view's line: kind, x:Name and value; null for layouts and for what shows nothing.</summary>
        private static string Describe(Element element, string name)
        {
            string value;
            switch (element)
            {
                case Entry entry:
                    value = Quote(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text) + Placeholder(entry.Placeholder);
                    break;
                case SearchBar search:
                    value = Quote(search.Text) + Placeholder(search.Placeholder);
                    break;
                case Editor editor:
                    value = Quote(editor.Text);
                    break;
                case Button button:
                    value = button.Text;
                    break;
                case Label label:
                    value = label.Text ?? label.FormattedText?.ToString();
                    value = string.IsNullOrEmpty(value) && name == null ? null : value;
                    break;
                case Picker picker:
                    value = (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : "(" + picker.Title + ")")
                        + "  [" + string.Join(" | ", picker.Items) + "]";
                    break;
                case Switch toggle:
                    value = toggle.IsToggled ? "on" : "off";
                    break;
                case DatePicker date:
                    value = date.Date.ToString("yyyy-MM-dd");
                    break;
                case ActivityIndicator indicator:
                    value = indicator.IsRunning ? "running" : null;
                    break;
                case ListView list:
                    value = (list.IsRefreshing ? "refreshing, " : "") + list.TemplatedItems.Count + " rows";
                    break;
                case ZXingScannerView scanner:
                    value = "camera on (scan TEXT)";
                    break;
                case ZXingBarcodeImageView barcode:
                    value = barcode.BarcodeFormat + " " + barcode.BarcodeValue;
                    break;
                case Image image:
                    value = (image.Source as FileImageSource)?.File ?? (image.Source as UriImageSource)?.Uri?.ToString() ?? "picture";
                    break;
                case WebView web:
                    value = (web.Source as UrlWebViewSource)?.Url ?? "page";
                    break;
                default:
                    return null;
            }
            if (value == null)
            {
                return null;
            }
            var disabled = element is VisualElement visual && !visual.IsEnabled ? " (disabled)" : "";
            return element.GetType().Name + (name == null ? "" : " " + name) + ": " + value + disabled;
        }

        private static string Quote(string text) => "\"" + text + "\"";

        private static string Placeholder(string placeholder) => string.IsNullOrEmpty(placeholder) ? "" : " (" + placeholder + ")";

        /// <summary>A list's rows, numbered from 1, each with the cell the list made from its template for the item.</summary>
        private static IEnumerable<(int, Cell)> Rows(ListView list) => list.TemplatedItems.Select((cell, i) => (i + 1, cell));

        /// <summary>A row as the cell shows it: a TextCell's text and detail, or a ViewCell's texts and [buttons].</summary>
        private static string RowText(Cell cell)
        {
            if (cell is TextCell textCell)
            {
                return textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " - " + textCell.Detail);
            }
            return string.Join(" | ", Visible(cell).Select(v => v.Item1 switch
            {
                Button button => "[" + button.Text + "]",
                Label label => label.Text ?? label.FormattedText?.ToString(),
                InputView input => input.Text,
                Switch toggle => toggle.IsToggled ? "on" : "off",
                _ => null
            }).Where(t => !string.IsNullOrEmpty(t)));
        }
    }
}
