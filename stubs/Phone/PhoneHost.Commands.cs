// The phone's touch, keys, camera and files as typed commands, run on the UI thread as a
// platform's renderers do it. Each returns a message for the screen, or null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace Phone
{
    public sealed partial class PhoneHost
    {
        private const string Commands = "type NAME TEXT | tap NAME|TEXT [ROW#] | select [LIST] ROW#|ROWTEXT | pick NAME ITEM | toggle NAME | date NAME yyyy-MM-dd | refresh [LIST] | back | menu | tab TITLE | answer TEXT | scan TEXT | file PATH | cancel | quit";

        private string Run(string command)
        {
            var space = command.IndexOf(' ');
            var verb = space < 0 ? command : command.Substring(0, space);
            var rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            var split = rest.IndexOf(' ');
            var (first, second) = split < 0 ? (rest, "") : (rest.Substring(0, split), rest.Substring(split + 1).Trim());
            var chain = Chain();
            var views = Visible(chain.Last(), chain);
            // A view with no x:Name is named by its kind, as the screen shows it.
            Element Named(string name) => views.FirstOrDefault(v => v.Item2 == name || v.Item2 == null && v.Item1.GetType().Name == name).Item1;
            switch (verb)
            {
                case "type":
                    if (!(Named(first) is InputView input))
                    {
                        return $"No entry, editor or search bar named {first} on the screen.";
                    }
                    // The whole text is set in one step, so TextChanged fires once with the full
                    // text and Completed is not raised, whereas typing on a real keyboard changes
                    // the text one key at a time.
                    input.Text = second;
                    return null;
                case "tap":
                    return Tap(views, rest);
                case "select":
                    return Select(views, first, second);
                case "pick":
                    if (!(Named(first) is Picker picker))
                    {
                        return $"No picker named {first} on the screen.";
                    }
                    var index = picker.Items.ToList().FindIndex(item => Same(item, second));
                    if (index < 0)
                    {
                        return $"{first} has no item \"{second}\".";
                    }
                    picker.SelectedIndex = index;
                    return null;
                case "toggle":
                    if (!(Named(first) is Switch toggle))
                    {
                        return $"No switch named {first} on the screen.";
                    }
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case "date":
                    if (!(Named(first) is DatePicker datePicker))
                    {
                        return $"No date picker named {first} on the screen.";
                    }
                    if (!DateTime.TryParseExact(second, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    {
                        return "The date must be yyyy-MM-dd.";
                    }
                    datePicker.Date = date;
                    return null;
                case "refresh":
                    var lists = views.Where(v => v.Item1 is ListView && (rest == "" || v.Item2 == rest)).Select(v => (ListView)v.Item1).ToList();
                    if (lists.Count != 1 || !lists[0].IsPullToRefreshEnabled)
                    {
                        return lists.Count == 1 ? "That list cannot be pulled to refresh." : "Name one list on the screen.";
                    }
                    ((IElementController)lists[0]).SetValueFromRenderer(ListView.IsRefreshingProperty, true);
                    lists[0].SendRefreshing();
                    return null;
                case "back":
                    return Back();
                case "menu":
                    var md = chain.OfType<FlyoutPage>().LastOrDefault();
                    if (md == null)
                    {
                        return "This page has no menu.";
                    }
                    md.IsPresented = !md.IsPresented;
                    return null;
                case "tab":
                    var tabs = chain.OfType<TabbedPage>().LastOrDefault();
                    var tab = tabs?.Children.FirstOrDefault(t => Same(t.Title, rest));
                    if (tab == null)
                    {
                        return $"No tab \"{rest}\" on the screen.";
                    }
                    tabs.CurrentPage = tab;
                    return null;
                case "answer":
                    return Answer(rest);
                case "scan":
                    // A scan here reports only the typed text, always as a QR code with no raw
                    // bytes or result points, whereas a real ZXing scan reports the format and
                    // points it actually decoded from a camera frame.
                    var scanner = views.Select(v => v.Item1).OfType<ZXingScannerView>().FirstOrDefault();
                    if (scanner == null)
                    {
                        return "No scanner on the screen.";
                    }
                    // The camera reports from its own thread, as a phone's does.
                    background = Task.Run(() => scanner.Scanned(new Result(rest, null, null, BarcodeFormat.QR_CODE)));
                    return null;
                case "file":
                case "cancel":
                    lock (sync)
                    {
                        if (fileRequest == null)
                        {
                            return "Nothing asks for a file.";
                        }
                        var path = verb == "cancel" ? null : Path.GetFullPath(rest);
                        if (path != null && !File.Exists(path))
                        {
                            return $"No file {path}.";
                        }
                        var answer = fileRequest.Value.Answer;
                        fileRequest = null;
                        answer.SetResult(path);
                        return null;
                    }
                default:
                    return $"Unknown command \"{verb}\". Commands: {Commands}";
            }
        }

        private static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>Taps a toolbar item, a button or a tappable view; "TEXT ROW#" taps one inside a list row; a row's text selects it.</summary>
        private string Tap(List<(Element, string)> views, string target)
        {
            var item = Chain().SelectMany(p => p.ToolbarItems).FirstOrDefault(t => Same(t.Text, target));
            // A secondary item sits in the overflow menu; a button on the page showing the same text is the one tapped.
            if (item?.Order == ToolbarItemOrder.Secondary && TapIn(views, target) is string shown)
            {
                return shown.Length == 0 ? null : shown;
            }
            if (item != null)
            {
                ((IMenuItemController)item).Activate();
                return null;
            }
            if (TapIn(views, target) is string done)
            {
                return done.Length == 0 ? null : done;
            }
            var lastSpace = target.LastIndexOf(' ');
            if (lastSpace > 0 && int.TryParse(target.Substring(lastSpace + 1), out var row))
            {
                foreach (var list in views.Select(v => v.Item1).OfType<ListView>())
                {
                    var cell = Rows(list).FirstOrDefault(r => r.Item1 == row).Item2;
                    if (cell != null && TapIn(Visible(cell), target.Substring(0, lastSpace)) is string inRow)
                    {
                        return inRow.Length == 0 ? null : inRow;
                    }
                }
            }
            return Select(views, target, "") == null ? null : $"Nothing to tap named or showing \"{target}\" on the screen.";
        }

        /// <summary>"" when a button or tappable view named or showing target was tapped, a message when it cannot be, null when none is there.</summary>
        private static string TapIn(List<(Element, string)> views, string target)
        {
            foreach (var (element, name) in views)
            {
                if (name != target && !Same((element as Button)?.Text ?? (element as Label)?.Text, target))
                {
                    continue;
                }
                if (element is Button button)
                {
                    if (!button.IsEnabled)
                    {
                        return $"{target} is disabled.";
                    }
                    button.SendClicked();
                    return "";
                }
                for (var view = element as View; view != null; view = view.Parent as View)
                {
                    var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                    if (taps.Count > 0)
                    {
                        taps.ForEach(t => t.SendTapped(view));
                        return "";
                    }
                }
            }
            return null;
        }

        /// <summary>Selects (taps) a list row: "LIST ROW#", "ROW#" when one list is shown, or the row's text.</summary>
        private string Select(List<(Element, string)> views, string first, string second)
        {
            var lists = views.Where(v => v.Item1 is ListView).ToList();
            var text = (first + " " + second).Trim();
            var named = lists.Where(v => v.Item2 == first).Select(v => v.Item1).OfType<ListView>().FirstOrDefault();
            var number = int.TryParse(named != null ? second : text, out var n) ? n : -1;
            foreach (var list in named != null ? new[] { named } : lists.Select(v => (ListView)v.Item1))
            {
                var rows = Rows(list).ToList();
                var (row, cell) = rows.FirstOrDefault(r => number > 0 ? r.Item1 == number : Same(RowText(r.Item2), text));
                if (cell == null && number < 0)
                {
                    (row, cell) = rows.FirstOrDefault(r => RowText(r.Item2).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                if (cell != null)
                {
                    if (!cell.IsEnabled)
                    {
                        return $"Row {row} is disabled.";
                    }
                    list.NotifyRowTapped(row - 1, cell);
                    return null;
                }
            }
            return $"No list row \"{text}\" on the screen.";
        }

        /// <summary>The back button: closes a dialog, cancels a camera or file request, then closes a modal page, the open menu, or the page's own back (a pushed page pops), as Android does.</summary>
        private string Back()
        {
            object dialog;
            lock (sync)
            {
                dialog = dialogs.LastOrDefault();
            }
            if (dialog != null)
            {
                return Answer(dialog is AlertArguments alert ? alert.Cancel : ((ActionSheetArguments)dialog).Cancel, dialog);
            }
            if (WaitingForUser)
            {
                return Run("cancel");
            }
            var modal = App.NavigationProxy.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                {
                    App.MainPage.Navigation.PopModalAsync();
                }
                return null;
            }
            var drawer = Chain().OfType<FlyoutPage>().LastOrDefault(f => f.IsPresented);
            if (drawer != null)
            {
                drawer.IsPresented = false;
                return null;
            }
            // When no page handles the back button, an Android phone would close the app; here
            // only a message is returned and the app keeps running.
            return App.MainPage.SendBackButtonPressed() ? null : "Nothing to go back to: the phone would leave the app.";
        }

        /// <summary>Answers the top alert or action sheet with one of its buttons.</summary>
        private string Answer(string button, object dialog = null)
        {
            lock (sync)
            {
                dialog = dialog ?? dialogs.LastOrDefault();
                dialogs.Remove(dialog);
            }
            switch (dialog)
            {
                case AlertArguments alert when Same(button, alert.Accept) || Same(button, alert.Cancel):
                    alert.SetResult(alert.Accept != null && Same(button, alert.Accept));
                    return null;
                case ActionSheetArguments sheet when button == null || new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons).Any(b => Same(b, button)):
                    sheet.SetResult(new[] { sheet.Destruction, sheet.Cancel }.Concat(sheet.Buttons).FirstOrDefault(b => b != null && Same(b, button)));
                    return null;
                case null:
                    return "No alert is open.";
                default:
                    Open(dialog);
                    return $"The dialog has no button \"{button}\".";
            }
        }
    }
}
