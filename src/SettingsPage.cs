/*
 * Lets the user edit the server address through 通信.服务器地址, which reads from and writes to the
 * encrypted settings store. The page reads the address when it is built and writes it back on
 * save. Saving then reuses the back-button handler to make the login page the main page again.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Resources;
using 通信模块;

namespace App.Views
{
    /// <summary>
    /// Edits the server address kept in the settings. Back, or saving, returns to the login page.
    /// </summary>
    internal class SettingsPage : ContentPage
    {
        readonly LoginPage loginPage;
        readonly Entry addressEntry;

        public SettingsPage(LoginPage loginPage)
        {
            this.loginPage = loginPage;
            Title = StringTable.GetString112();
            // The entry is filled once at construction, so a change to the setting made elsewhere
            // afterwards is not shown.
            addressEntry = new Entry { Placeholder = "host:port", Text = 通信.服务器地址, FontSize = 16 };
            var saveButton = new Button { Text = "Save", HeightRequest = 60 };
            saveButton.Clicked += OnSaveClicked;
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(20),
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label { Text = StringTable.GetString112(), FontSize = 24, FontAttributes = FontAttributes.Bold },
                    new Label { Text = "Server address" },
                    addressEntry,
                    saveButton
                }
            };
        }

        protected override bool OnBackButtonPressed()
        {
            Application.Current.MainPage = loginPage;
            return true;
        }

        void OnSaveClicked(object? sender, EventArgs e)
        {
            // The value is written to the settings file at once. A client that is already started
            // keeps its current connection, because 客户端.启动 reads the address only when it has no
            // connection.
            通信.服务器地址 = addressEntry.Text;
            // Reuses the back handler so that saving and back end on the same page; its true
            // result is not needed here.
            OnBackButtonPressed();
        }
    }
}
