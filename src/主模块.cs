using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using 通信模块;
using 我的模块;

namespace 主模块
{
    /// <summary>
    /// The main page after sign-in.
    /// </summary>
    internal class 主窗口 : ContentPage
    {
        internal static 主窗口[] 窗口组 = new 主窗口[1];

        public 主窗口(string 标题)
        {
            Title = 标题;
            Content = new Label
            {
                Text = 标题,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
        }

        /// <summary>
        /// Asks the server for its component version and updates when it is newer than the
        /// installed one.
        /// </summary>
        internal static async Task 检查升级()
        {
            通信.客户.启动();
            if (!await 通信.客户.等待连接成功(3)) return;
            int 服务器版本 = 文本.到整数(字节集.到文本(通信.客户.同步请求("version", 20)), 0);
            if (服务器版本 > 文本.到整数(通信.组件版本, 0))
            {
                await 顺序更新.立即更新();
            }
        }
    }

    internal static class 顺序更新
    {
        /// <summary>
        /// Downloads the server's component files one after another into 通信.组件目录, then
        /// records the server's version as installed.
        /// </summary>
        internal static async Task 立即更新()
        {
            客户端 客户 = 通信.客户;
            客户.启动();
            if (!await 客户.等待连接成功(3)) return;
            await Task.Run(() =>
            {
                string 版本 = 字节集.到文本(客户.同步请求("version", 20));
                Directory.CreateDirectory(通信.组件目录);
                foreach (string 名称 in 字节集.到文本(客户.同步请求("list", 20)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    byte[] 数据 = 客户.同步请求("file\n" + 名称, 60);
                    if (数据.Length == 0) return;
                    File.WriteAllBytes(通信.组件目录 + 名称, 数据);
                }
                通信.组件版本 = 版本;
            });
        }
    }
}
