/*
 * Builds the MAUI app with App as its application class, for whichever host calls CreateMauiApp at
 * start-up.
 */
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Controls.Hosting;

namespace App
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            MauiAppBuilder builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();
            return builder.Build();
        }
    }
}
