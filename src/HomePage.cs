/*
 * Builds a menu page with a title label and two buttons, each of which replaces the whole main
 * page with a newly built registration page. Each registration page is handed the same login page
 * this page was given. The back button also swaps the main page rather than popping a navigation
 * stack, because these pages are never pushed.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Resources;

namespace App.Views
{
    /// <summary>
    /// Opens the two registration pages, each with the login page; back returns to it.
    /// </summary>
    internal class HomePage : ContentPage
    {
        readonly LoginPage loginPage;

        public HomePage(LoginPage loginPage)
        {
            this.loginPage = loginPage;
            Title = StringTable.GetString113();
            var registerButton = new Button { Text = StringTable.GetString97(), HeightRequest = 60 };
            // Each tap builds a new page instance, so no page object is reused between visits.
            registerButton.Clicked += (sender, e) => Application.Current.MainPage = new RegisterPage(loginPage);
            var registrationButton = new Button { Text = StringTable.GetString79(), HeightRequest = 60 };
            registrationButton.Clicked += (sender, e) => Application.Current.MainPage = new RegistrationPage(loginPage);
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(20),
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = StringTable.GetString113(), FontSize = 24, FontAttributes = FontAttributes.Bold },
                    registerButton,
                    registrationButton
                }
            };
        }

        protected override bool OnBackButtonPressed()
        {
            Application.Current.MainPage = loginPage;
            // Returning true marks the back press as handled, so the platform neither closes the
            // app nor pops a page itself.
            return true;
        }
    }
}
