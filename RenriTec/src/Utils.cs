/*
 * Builds the toolbar buttons for the app's pages and provides two small data helpers, base64
 * encoding of text and reading a stream into a byte array. Each toolbar method adds items to the
 * page it is given, and each item's handler pushes another page onto that page's navigation stack
 * or calls a save or log-off routine. Most methods first check the signed-in state held in
 * App.CurrentSettings or App.CurrentUser and show only a Login item when nobody is signed in. On
 * Android, primary icon items are usually repeated as text-only secondary items, so the same
 * actions also appear in the overflow menu. Only SetToolBarAssetsIndex clears the toolbar first;
 * the other methods append, so calling them twice on one page duplicates the items.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.IO;

namespace RenriTec
{
    /// <summary>
    /// Stateless static helpers; all page-level state they read lives on App (CurrentUser,
    /// CurrentSettings, Database, Instance).
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Encodes the text as UTF-8 bytes and then as base64, so non-ASCII characters survive; for
        /// example "abc" becomes the bytes 61 62 63, which encode to "YWJj". A null argument makes
        /// Encoding.GetBytes throw ArgumentNullException.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        /// <summary>
        /// Adds the default issue-list toolbar: an optional "+" item that opens the issue details
        /// page for the supplied empty issue, then three overflow items for switching property,
        /// switching user and logging off. Passing null for emptyIssue leaves out the "+" item and
        /// adds only the three overflow items.
        /// </summary>
        public static void SetToolBarItemsDefault(Page page, ZENRIREN.XRest.Models.XIssue emptyIssue)
        {
            if (emptyIssue != null)
            {
                // Starts as null and is set by whichever platform branch matches; the three
                // branches differ only in whether a loading overlay is shown before navigating.
                ToolbarItem itemAdd = null;
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    // On iOS the handler navigates straight away, with no loading overlay.
                    itemAdd = new ToolbarItem("+", null, () =>
                    {
                        // The push is started without awaiting, so the handler returns before the
                        // details page is shown.
                        page.Navigation.PushAsync(new Pages.Issues.Details(emptyIssue));
                    }, ToolbarItemOrder.Primary, 0);
                }
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    itemAdd = new ToolbarItem("+", null, () =>
                    {
                        // The loading overlay is shown before the push and is not hidden here, so
                        // the details page is expected to dismiss it.
                        Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading...", null);
                        page.Navigation.PushAsync(new Pages.Issues.Details(emptyIssue));
                    }, ToolbarItemOrder.Primary, 0);
                }
                if (DeviceInfo.Platform == DevicePlatform.UWP)
                {
                    itemAdd = new ToolbarItem("+", null, () =>
                    {
                        Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading...", null);
                        page.Navigation.PushAsync(new Pages.Issues.Details(emptyIssue));
                    }, ToolbarItemOrder.Primary, 0);
                }
                // Adds whatever itemAdd holds after the platform checks, which for iOS, Android
                // and UWP is the "+" item built above.
                page.ToolbarItems.Add(itemAdd);
            }

            // These secondary items are added whether or not an issue was supplied.
            page.ToolbarItems.Add(new ToolbarItem("Switch property", null, async () =>
            {
                await page.Navigation.PushAsync(new Pages.SwitchProperty());
            }, ToolbarItemOrder.Secondary, 0));
            page.ToolbarItems.Add(new ToolbarItem("Switch user", null, async () =>
            {
                await page.Navigation.PushAsync(new Pages.SwitchUser());
            }, ToolbarItemOrder.Secondary, 0));
            page.ToolbarItems.Add(new ToolbarItem("Log off", null, async () =>
            {
                // Log-off is delegated to App.Instance and given this page as its argument.
                await App.Instance.Logoff(page);
            }, ToolbarItemOrder.Secondary, 0));
        }
        /// <summary>
        /// Builds the main navigation menu from App.CurrentUser, not from App.CurrentSettings as
        /// the other methods do. A user with a positive UserKey gets six overflow items; otherwise,
        /// including a null user, only Login and News are offered.
        /// </summary>
        public static void SetToolBar(Page page)
        {
            // A UserKey of zero or less is treated the same as no user, so the short signed-out
            // menu is shown.
            if (App.CurrentUser != null && App.CurrentUser.UserKey > 0)
            {
                page.ToolbarItems.Add(new ToolbarItem("Home", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Switchboard());
                }, ToolbarItemOrder.Secondary, 0));

                page.ToolbarItems.Add(new ToolbarItem("Activities", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Activities.Index());
                }, ToolbarItemOrder.Secondary, 0));

                page.ToolbarItems.Add(new ToolbarItem("Issues", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Issues.Index());
                }, ToolbarItemOrder.Secondary, 0));

                page.ToolbarItems.Add(new ToolbarItem("News", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.News());
                }, ToolbarItemOrder.Secondary, 0));

                page.ToolbarItems.Add(new ToolbarItem("Change property", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.SwitchProperty());
                }, ToolbarItemOrder.Secondary, 0));

                page.ToolbarItems.Add(new ToolbarItem("Log off", null, async () =>
                {
                    await App.Instance.Logoff(page);
                }, ToolbarItemOrder.Secondary, 0));
            }
            else
            {
                // The signed-out menu still exposes News, the one page listed in both branches.
                page.ToolbarItems.Add(new ToolbarItem("Login", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Login());
                }, ToolbarItemOrder.Secondary, 0));
                page.ToolbarItems.Add(new ToolbarItem("News", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.News());
                }, ToolbarItemOrder.Secondary, 0));
            }
        }
        /// <summary>
        /// Adds the "Create Activity" action for signed-in users, judged by
        /// App.CurrentSettings.CurrentUserKey being above zero, or a Login item otherwise.
        /// </summary>
        public static void SetToolBarOnline(Page page)
        {
            if (App.CurrentSettings != null && App.CurrentSettings.CurrentUserKey > 0)
            {
                page.ToolbarItems.Add(new ToolbarItem("Create Activity", "plus.png", async () =>
                {
                    // The loading overlay is raised before navigation and not closed in this
                    // handler, so the Edit page must close it.
                    Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading...", null);
                    // Passing 0 to the Edit page constructor is the value used here whenever a new
                    // activity is created from the toolbar.
                    await page.Navigation.PushAsync(new Pages.Online.Activities.Edit(0));
                }, ToolbarItemOrder.Primary, 0));

                // The secondary copy is added only on Android, giving the same action a text entry
                // in the overflow menu next to the icon on the bar.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Create Activity", null, async () =>
                    {
                        Acr.UserDialogs.UserDialogs.Instance.ShowLoading("loading...", null);
                        await page.Navigation.PushAsync(new Pages.Online.Activities.Edit(0));
                    }, ToolbarItemOrder.Secondary, 0));
                }
            }
            else
            {
                page.ToolbarItems.Add(new ToolbarItem("Login", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Login());
                }, ToolbarItemOrder.Secondary, 0));
            }
        }
        /// <summary>
        /// Same sign-in check as SetToolBarOnline, but the action opens the issue Edit page with no
        /// arguments and shows no loading overlay.
        /// </summary>
        public static void SetToolBarOnlineIssuesIndex(Page page)
        {
            if (App.CurrentSettings != null && App.CurrentSettings.CurrentUserKey > 0)
            {
                page.ToolbarItems.Add(new ToolbarItem("Add Issue", "plus.png", async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Online.Issues.Edit());
                }, ToolbarItemOrder.Primary, 0));

                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Add Issue", null, async () =>
                    {
                        await page.Navigation.PushAsync(new Pages.Online.Issues.Edit());
                    }, ToolbarItemOrder.Secondary, 0));
                }
            }
            else
            {
                page.ToolbarItems.Add(new ToolbarItem("Login", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Login());
                }, ToolbarItemOrder.Secondary, 0));
            }
        }
        /// <summary>
        /// Rebuilds the asset-list toolbar from scratch, so it can be called again, for example
        /// after a sync, to refresh the Sync icon without stacking up duplicate items.
        /// </summary>
        public static void SetToolBarAssetsIndex(ContentPage page)
        {
            // Clearing first is what makes repeated calls safe; without it every call would add
            // another set of items.
            page.ToolbarItems.Clear();
            if (App.CurrentSettings != null && App.CurrentSettings.CurrentUserKey > 0)
            {
                // Requires a current property key when a user is signed in, since reading .Value
                // on an empty nullable throws InvalidOperationException. The result only picks the
                // Sync icon, and it is read once at build time, so the icon stays as it is until
                // this method runs again.
                var isSyncNeeded = App.Database.Sync_IsNeeded(App.CurrentSettings.CurrentPropertyKey.Value);

                page.ToolbarItems.Add(new ToolbarItem("Add Asset", "plus.png", async () =>
                {
                    await page.Navigation.PushAsync(new Pages.AM.Edit());
                }, ToolbarItemOrder.Primary, 0));

                page.ToolbarItems.Add(new ToolbarItem("Scan Asset", "barcode_18.png", async () =>
                {
                    // The page is cast to IScannablePage so the scanner can return its result to
                    // it; a page that does not implement that interface makes this cast throw
                    // InvalidCastException when the item is tapped.
                    Pages.AM.ScanCustom customScanPage = new Pages.AM.ScanCustom((Pages.AM.IScannablePage)page, Pages.AM.ScanModes.AssetVisibleID);
                    await page.Navigation.PushAsync(customScanPage);
                    // CheckTorch runs after the scanner page has been pushed; only this primary
                    // Scan item calls it, while the Android overflow copy below does not.
                    customScanPage.CheckTorch();

                }, ToolbarItemOrder.Primary, 1));

                // The exclamation icon shows when Sync_IsNeeded returned true, and the plain sync
                // icon shows otherwise.
                page.ToolbarItems.Add(new ToolbarItem("Sync", isSyncNeeded ? "sync_white_exclamation.png" : "sync_white.png", async () =>
                {
                    await page.Navigation.PushAsync(new Pages.AM.Sync());
                }, ToolbarItemOrder.Primary, 1));

                // On Android each of the three primary actions gets a text-only overflow twin with
                // the same handler.
                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Add Asset", null, async () =>
                    {
                        await page.Navigation.PushAsync(new Pages.AM.Edit());
                    }, ToolbarItemOrder.Secondary, 0));

                    page.ToolbarItems.Add(new ToolbarItem("Scan Asset", null, async () =>
                    {
                        Pages.AM.ScanCustom customScanPage = new Pages.AM.ScanCustom((Pages.AM.IScannablePage)page, Pages.AM.ScanModes.AssetVisibleID);
                        await page.Navigation.PushAsync(customScanPage);
                    }, ToolbarItemOrder.Secondary, 0));

                    page.ToolbarItems.Add(new ToolbarItem("Sync", null, async () =>
                    {
                        await page.Navigation.PushAsync(new Pages.AM.Sync());
                    }, ToolbarItemOrder.Secondary, 0));
                }
            }
            else
            {
                page.ToolbarItems.Add(new ToolbarItem("Login", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Login());
                }, ToolbarItemOrder.Secondary, 0));
            }
        }
        /// <summary>
        /// Toolbar for the asset details page: Save calls the page's own Save method, and Scan
        /// opens the scanner bound directly to this page, which is typed as Details so no cast is
        /// needed.
        /// </summary>
        public static void SetToolBarAssetsEdit(Pages.AM.Details page) 
        {
            if (App.CurrentSettings != null && App.CurrentSettings.CurrentUserKey > 0)
            {
                page.ToolbarItems.Add(new ToolbarItem("Save Asset", "save.png", async () =>
                {
                    // Save is awaited inside the handler, so any exception it throws surfaces in
                    // this async lambda.
                    await page.Save();
                }, ToolbarItemOrder.Primary, 0));

                page.ToolbarItems.Add(new ToolbarItem("Scan Asset", "barcode_18.png", async () =>
                {
                    Pages.AM.ScanCustom customScanPage = new Pages.AM.ScanCustom(page, Pages.AM.ScanModes.AssetVisibleID);
                    await page.Navigation.PushAsync(customScanPage);
                }, ToolbarItemOrder.Primary, 1));

                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Save Asset", null, async () =>
                    {
                        await page.Save();
                    }, ToolbarItemOrder.Secondary, 0));

                    page.ToolbarItems.Add(new ToolbarItem("Scan Asset", null, async () =>
                    {
                        Pages.AM.ScanCustom customScanPage = new Pages.AM.ScanCustom(page, Pages.AM.ScanModes.AssetVisibleID);
                        await page.Navigation.PushAsync(customScanPage);
                    }, ToolbarItemOrder.Secondary, 0));
                }
            }
            else
            {
                page.ToolbarItems.Add(new ToolbarItem("Login", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Login());
                }, ToolbarItemOrder.Secondary, 0));
            }
        }
        /// <summary>
        /// Adds a Sync Report item that opens the report page with a newly constructed ForSync
        /// object each time it is tapped.
        /// </summary>
        public static void SetToolBarAssetsSync(Pages.AM.Sync page)
        {
            if (App.CurrentSettings != null && App.CurrentSettings.CurrentUserKey > 0)
            {
                page.ToolbarItems.Add(new ToolbarItem("Sync Report", "newspaperwhite.png", async () =>
                {
                    await page.Navigation.PushAsync(new Pages.AM.SyncReport(new Pages.AM.ForSync()));
                }, ToolbarItemOrder.Primary, 1));

                if (DeviceInfo.Platform == DevicePlatform.Android)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Sync Report", null, async () =>
                    {
                        await page.Navigation.PushAsync(new Pages.AM.SyncReport(new Pages.AM.ForSync()));
                    }, ToolbarItemOrder.Secondary, 0));

                }
            }
            else
            {
                page.ToolbarItems.Add(new ToolbarItem("Login", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Login());
                }, ToolbarItemOrder.Secondary, 0));
            }
        }
        /// <summary>
        /// Toolbar for the online activity editor: Save, Audit Trail and Linked Issues, with
        /// Android overflow twins. Unlike the other online toolbars it checks neither the sign-in
        /// state nor the key, so the caller must only use it where those actions make sense.
        /// </summary>
        public static void SetToolBarOnlineActivity(Pages.Online.Activities.Edit page, int activityTypeKey,string activityTitle)
        {
            page.ToolbarItems.Add(new ToolbarItem("Save", "save.png", async () =>
            {
                await page.Save();
            }, ToolbarItemOrder.Primary, 0));
            page.ToolbarItems.Add(new ToolbarItem("Audit Trail", "newspaperwhite.png", async () =>
            {
                // The key and title are captured when the toolbar is built, so later changes on
                // the page do not reach these handlers.
                await page.Navigation.PushAsync(new Pages.Online.Activities.Audit(activityTypeKey, activityTitle));
            }, ToolbarItemOrder.Primary, 1));
            page.ToolbarItems.Add(new ToolbarItem("Linked Issues", "issuewhite.png", async () =>
            {
                await page.Navigation.PushAsync(new Pages.Online.Activities.LinkedIssues(activityTypeKey, activityTitle));
            }, ToolbarItemOrder.Primary, 1));

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                page.ToolbarItems.Add(new ToolbarItem("Save", null, async () =>
                {
                    await page.Save();
                }, ToolbarItemOrder.Secondary, 0));
                page.ToolbarItems.Add(new ToolbarItem("Audit Trail", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Online.Activities.Audit(activityTypeKey, activityTitle));
                }, ToolbarItemOrder.Secondary, 1));
                page.ToolbarItems.Add(new ToolbarItem("Linked Issues", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Online.Activities.LinkedIssues(activityTypeKey, activityTitle));
                }, ToolbarItemOrder.Secondary, 1));
            }
        }
        /// <summary>
        /// Toolbar for the online issue editor. An itemKey of 0, the default, means a new issue,
        /// which gets only Save; a positive key also adds Audit Trail, and Linked Activities for
        /// users above the IssuesOnly admin level.
        /// </summary>
        public static void SetToolBarOnlineIssue(Pages.Online.Issues.Edit page,int itemKey = 0, string itemTitle = "")
        {
            page.ToolbarItems.Add(new ToolbarItem("Save", "save.png", async () =>
            {
                await page.Save();
            }, ToolbarItemOrder.Primary, 0));
            if (itemKey > 0)
            {
                page.ToolbarItems.Add(new ToolbarItem("Audit Trail", "newspaperwhite.png", async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Online.Issues.Audit(itemKey,itemTitle));
                }, ToolbarItemOrder.Primary, 1));

                // Reads App.CurrentSettings without a null check, so this path expects settings to
                // be loaded; the admin level is compared as an int against the IssuesOnly enum
                // value.
                if (App.CurrentSettings.CurrentUserAdminLevel > (int)XRest.Settings.AdminLevel.IssuesOnly)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Linked Activities", "activitieswhite.png", async () =>
                    {
                        await page.Navigation.PushAsync(new Pages.Online.Issues.LinkedActivities(itemKey,itemTitle));
                    }, ToolbarItemOrder.Primary, 1));
                }
            }

            // The Android block repeats the same key and admin-level conditions, so the overflow
            // menu matches the icon bar exactly.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                page.ToolbarItems.Add(new ToolbarItem("Save", null, async () =>
                {
                    await page.Save();
                }, ToolbarItemOrder.Secondary, 0));
                if (itemKey > 0)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Audit Trail", null, async () =>
                    {
                        await page.Navigation.PushAsync(new Pages.Online.Issues.Audit(itemKey, itemTitle));
                    }, ToolbarItemOrder.Secondary, 1));

                    if (App.CurrentSettings.CurrentUserAdminLevel > (int)XRest.Settings.AdminLevel.IssuesOnly)
                    {
                        page.ToolbarItems.Add(new ToolbarItem("Linked Activities", null, async () =>
                        {
                            await page.Navigation.PushAsync(new Pages.Online.Issues.LinkedActivities(itemKey, itemTitle));
                        }, ToolbarItemOrder.Secondary, 1));
                    }
                }
            }
        }
        /// <summary>
        /// Adds the "Link More Activities" action only for an existing issue (itemKey above 0); for
        /// the default key of 0 this method adds nothing.
        /// </summary>
        public static void SetToolBarOnlineIssueToActivityLink(Pages.Online.Issues.LinkedActivities page, int itemKey = 0, string itemTitle = "")
        {
            if (itemKey > 0)
            {
                page.ToolbarItems.Add(new ToolbarItem("Link More Activities", "plus.png", async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Online.Issues.LinkActivitiesTab(itemKey, itemTitle));
                }, ToolbarItemOrder.Primary, 1));
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                if (itemKey > 0)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Link More Activities", null, async () =>
                    {
                        await page.Navigation.PushAsync(new Pages.Online.Issues.LinkActivitiesTab(itemKey, itemTitle));
                    }, ToolbarItemOrder.Secondary, 1));
                }
            }
        }
        /// <summary>
        /// Mirror of SetToolBarOnlineIssueToActivityLink for activities: with a positive key it
        /// opens the tab for linking more issues, and with a key of 0 it adds nothing.
        /// </summary>
        public static void SetToolBarOnlineActivityToIssueLink(Pages.Online.Activities.LinkedIssues page, int itemKey = 0, string itemTitle = "")
        {
            if (itemKey > 0)
            {
                page.ToolbarItems.Add(new ToolbarItem("Link More Issues", "plus.png", async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Online.Activities.LinkIssuesTab(itemKey, itemTitle));
                }, ToolbarItemOrder.Primary, 1));
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                if (itemKey > 0)
                {
                    page.ToolbarItems.Add(new ToolbarItem("Link More Issues", null, async () =>
                    {
                        await page.Navigation.PushAsync(new Pages.Online.Activities.LinkIssuesTab(itemKey, itemTitle));
                    }, ToolbarItemOrder.Secondary, 1));
                }
            }
        }
        /// <summary>
        /// Adds a Log out item that pushes the online Logoff page rather than calling
        /// App.Instance.Logoff as the offline toolbars do.
        /// </summary>
        public static void SetToolBarOnlineMyAccount(Page page)
        {
            page.ToolbarItems.Add(new ToolbarItem("Log out", "logout.png", async () =>
            {
                await page.Navigation.PushAsync(new Pages.Online.Logoff());
            }, ToolbarItemOrder.Primary, 0));
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                page.ToolbarItems.Add(new ToolbarItem("Log out", null, async () =>
                {
                    await page.Navigation.PushAsync(new Pages.Online.Logoff());
                }, ToolbarItemOrder.Secondary, 0));
            }
        }
        /// <summary>
        /// Copies the rest of the stream, from its current position, into a new byte array by
        /// reading 16 KiB chunks until ReadAsync returns 0. For example, 40,000 bytes are read as
        /// 16,384, 16,384 and 7,232, followed by a read of 0 that ends the loop. An empty stream
        /// gives an empty array, and the input stream is left open for the caller to dispose.
        /// </summary>
        public static async Task<byte[]> StreamToByteArray(Stream stream)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // Only the read count is written, because the last chunk usually fills just
                    // part of the buffer.
                    ms.Write(buffer, 0, read);
                }
                // ToArray returns exactly the bytes written, not the MemoryStream's larger
                // internal capacity.
                return ms.ToArray();
            }
        }
    }
}
