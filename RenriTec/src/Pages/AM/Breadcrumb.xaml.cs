/*
 * Builds, in code, a page with a horizontally scrolling row of breadcrumb labels and two buttons
 * below it. Adding a crumb appends a label with a random number to the row and scrolls to the end.
 * Clearing replaces the whole row with a single "Assets" label. Every child added to the row after
 * the ChildAdded subscription slides in from the right edge, so the first "Welcome!" label is not
 * animated but the "Assets" label after a clear is. The button handlers and the animation handler
 * all share the one row layout held in a field.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenriTec.Pages.AM
{
    public partial class Breadcrumb : ContentPage
    {
        StackLayout _breadcrumbStackLayout;
        ScrollView _breadCrumbsScrollView;
        Button _addNewBreadcrumbButton;
        Button _clearAllBreadcrumbsButton;

        public Breadcrumb()
        {
            var breadCrumbsLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
            breadCrumbsLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            breadCrumbsLayout.Children.Add(new Label { HorizontalOptions = LayoutOptions.Start, Text = "Welcome!", FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Color.Black });
            breadCrumbsLayout.Padding = new Thickness(10, 0, 10, 0);
            breadCrumbsLayout.HeightRequest = 30;

            _breadcrumbStackLayout = breadCrumbsLayout;
            // Subscribed after the "Welcome!" label is added, so only later crumbs get the
            // slide-in.
            _breadcrumbStackLayout.ChildAdded += AnimatedStack_ChildAdded;
            _breadCrumbsScrollView = new ScrollView { Content = _breadcrumbStackLayout, Orientation = ScrollOrientation.Horizontal };
            _breadCrumbsScrollView.VerticalOptions = LayoutOptions.StartAndExpand;
            _addNewBreadcrumbButton = new Button
            {
                Text = "Add a Breadcrumb",
                TextColor = Color.Black,
                BackgroundColor = Color.White,
                BorderColor = Color.Gray,
                BorderWidth = 2
            };

            _addNewBreadcrumbButton.Clicked += AddNewBreadcrumbButtonOnClicked;

            _clearAllBreadcrumbsButton = new Button
            {
                Text = "Clear Breadcrumbs",
                TextColor = Color.Black,
                BackgroundColor = Color.White,
                BorderColor = Color.Gray,
                BorderWidth = 2
            };
            _clearAllBreadcrumbsButton.Clicked += ClearAllBreadcrumbsButtonOnClicked;

            var pnlContainer = new StackLayout
            {
                Padding = Device.OnPlatform(new Thickness(5, 40, 5, 0), new Thickness(0, 20, 0, 0), new Thickness(0, 20, 0, 0)),
                Orientation = StackOrientation.Vertical
            };

            pnlContainer.Children.Add(_breadCrumbsScrollView);
            // The empty label expands to fill the middle, pushing the button stack to the bottom
            // of the page.
            pnlContainer.Children.Add(new Label { VerticalOptions = LayoutOptions.EndAndExpand, HorizontalTextAlignment = TextAlignment.Center, Text = "", FontSize = 25, TextColor = Color.Black });
            pnlContainer.Children.Add(new StackLayout
            {
                Children = { _addNewBreadcrumbButton, _clearAllBreadcrumbsButton },
                VerticalOptions = LayoutOptions.End,
                Padding = new Thickness(10, 10, 10, 10)
            });

            this.Content = pnlContainer;
            this.BackgroundColor = Color.White;
        }

        void ClearAllBreadcrumbsButtonOnClicked(object sender, EventArgs eventArgs)
        {
            // Clearing also removes the "Welcome!" label; the "Assets" label that replaces it is
            // animated in by ChildAdded.
            _breadcrumbStackLayout.Children.Clear();
            _breadcrumbStackLayout.Children.Add(new Label { HorizontalOptions = LayoutOptions.Start, Text = "Assets", FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Color.Black });
        }

        void AnimatedStack_ChildAdded(object sender, ElementEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Uses the full page width, so each crumb starts one screen width to the right.
                double deviceWidth = App.Current.MainPage.Width;
                var animationDuration = 800;

                // Moves TranslationX linearly from the page width to 0 over 800 ms; on a 400-wide
                // page, for example, the crumb is at 200 after 400 ms.
                var animationParent = new Animation();
                var widthChange = new Animation(changeWidth =>
                {
                    // Moves the crumb that was added, even when another is added meanwhile.
                    ((View)e.Element).TranslationX = changeWidth;
                }, deviceWidth, 0, Easing.Linear);

                animationParent.Add(0, 1, widthChange);
                // The crumb itself owns the animation, so each crumb runs its own slide
                // independently of the others.
                animationParent.Commit((View)e.Element,
                    "RightToLeftAnimation",
                    16, // Fps
                    (uint)animationDuration);
            });
        }

        void AddNewBreadcrumbButtonOnClicked(object sender, EventArgs e)
        {
            _addNewBreadcrumbButton.IsEnabled = false;
            double deviceWidth = App.Current.MainPage.Width;
            // Random.Next excludes the upper bound, so the suffix always has five digits, from
            // 10000 to 99999, for example "/ Type_42817".
            var randString = new Random().Next(10000, 100000).ToString();
            // Starts one page width to the right, matching the animation's start value, so the
            // label does not appear in place before it slides.
            var newBC = new Label { Text = "/ Type_" + randString, FontSize = 15, TextColor = Color.Black, TranslationX = deviceWidth };

            var tapGestureRecognizer = new TapGestureRecognizer();
            // The closure captures this crumb's number, so each crumb reports its own number when
            // tapped.
            tapGestureRecognizer.Tapped += (s, eA) =>
            {
                // handle the tap
                _ = this.DisplayAlert(title: "Message", message: string.Format("You clicked on {0}", randString), cancel: "OK");
            };
            newBC.GestureRecognizers.Add(tapGestureRecognizer);

            _breadcrumbStackLayout.Children.Add(newBC);
            // Not awaited; scrolling to the end keeps the newest crumb in view.
            _breadCrumbsScrollView.ScrollToAsync(_breadcrumbStackLayout, ScrollToPosition.End, true);
            // Both the disable and the re-enable happen within this synchronous handler.
            _addNewBreadcrumbButton.IsEnabled = true;
        }
    }
}
