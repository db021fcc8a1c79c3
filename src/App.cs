/*
 * Starts the application with a new login page as its main page.
 */
using Microsoft.Maui.Controls;
using App.Views;

namespace App
{
    public class App : Application
    {
        public App()
        {
            MainPage = new LoginPage();
        }
    }
}
