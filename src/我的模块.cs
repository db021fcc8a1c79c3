/*
 * Holds small helpers that the other modules call. The helpers are: a modal message box built on a
 * TaskCompletionSource; text checks and parsing with a fallback value; UTF-8 decoding that turns
 * null into empty text; Unix timestamps; a file existence check; quitting the app; and
 * screen-reader calls. Each helper is a thin static wrapper over one MAUI or .NET call, except the
 * message box. The message box pushes a page, waits for a tap or a timeout, and then pops it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;

namespace 我的模块
{
    internal static class 系统
    {
        /// <summary>
        /// The app's own message box: a modal page with the title, the text and one or two
        /// buttons. True for 按钮1, false for 按钮2; after 秒数 seconds (0: never) it closes as if
        /// 按钮1 were tapped.
        /// </summary>
        internal static async Task<bool> 信息框(string 内容, string 标题, string 按钮1, string 按钮2, int 秒数)
        {
            // Continuations run asynchronously, so the code after awaiting the result does not run
            // inline inside a button's Clicked handler or the timer continuation.
            var 结果 = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var 布局 = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(20),
                VerticalOptions = LayoutOptions.Center
            };
            布局.Children.Add(new Label { Text = 标题, FontSize = 20, FontAttributes = FontAttributes.Bold });
            布局.Children.Add(new Label { Text = 内容, FontSize = 16 });
            // A null text is skipped, so passing null for 按钮2 gives a one-button box.
            foreach (string 按钮文本 in new[] { 按钮1, 按钮2 }.Where(b => b != null))
            {
                var 按钮 = new Button { Text = 按钮文本, HeightRequest = 50, FontSize = 16 };
                // The result is compared by text, so if 按钮2 has the same text as 按钮1 it also
                // returns true; TrySetResult lets only the first tap or timeout decide.
                按钮.Clicked += (sender, e) => 结果.TrySetResult(按钮文本 == 按钮1);
                布局.Children.Add(按钮);
            }
            var 页面 = new ContentPage { Title = 标题, Content = 布局 };
            INavigation 导航 = Application.Current.MainPage.Navigation;
            await 导航.PushModalAsync(页面);
            // The timer starts only after the push completes; for example, 秒数 5 resolves true
            // about 5000 ms later unless a button came first.
            if (秒数 > 0)
            {
                _ = Task.Delay(秒数 * 1000).ContinueWith(t => 结果.TrySetResult(true));
            }
            bool 答案 = await 结果.Task;
            // Pops through the navigation captured before the push, that is, of the page that was
            // main when the box opened.
            await 导航.PopModalAsync();
            return 答案;
        }
    }

    internal static class 文本
    {
        internal static int 到整数(string 文本, int 默认值)
        {
            // For example, "12" gives 12, while null, "abc" or a number outside the int range
            // gives 默认值.
            return int.TryParse(文本, out int 值) ? 值 : 默认值;
        }

        internal static bool 是否为纯数字(string 文本)
        {
            // Only '0' to '9' count as digits; null and empty text give false.
            return !string.IsNullOrEmpty(文本) && 文本.All(char.IsAsciiDigit);
        }

        internal static bool 是否为邮箱(string 文本)
        {
            return Regex.IsMatch(文本, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }

    internal static class 字节集
    {
        internal static string 到文本(byte[] 字节)
        {
            // Invalid UTF-8 sequences decode to replacement characters rather than throwing.
            return 字节 == null ? "" : Encoding.UTF8.GetString(字节);
        }
    }

    internal static class 对象
    {
        internal static long 到长整数(object 值, long 默认值)
        {
            // Convert.ToString(null) gives empty text, so null falls through to 默认值.
            return long.TryParse(Convert.ToString(值), out long 结果) ? 结果 : 默认值;
        }
    }

    internal static class 时间
    {
        // Unix time in seconds, or in milliseconds when 秒 is false.
        internal static long 取时间戳(bool 秒)
        {
            return 秒 ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    internal static class 文件
    {
        internal static bool 是否存在(string 路径)
        {
            return File.Exists(路径);
        }
    }

    internal static class 程序
    {
        internal static void 退出()
        {
            Application.Current.Quit();
        }
    }

    internal static class 读屏
    {
        internal static void 设置可见性(BindableObject 元素, bool 可见)
        {
            // Passing false removes the element from what the screen reader can reach.
            AutomationProperties.SetIsInAccessibleTree(元素, 可见);
        }

        internal static void 朗读(string 文本)
        {
            SemanticScreenReader.Announce(文本);
        }
    }
}
