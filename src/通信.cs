using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using 我的模块;

namespace 通信模块
{
    /// <summary>
    /// The app's communication module: the client to the account server, the signed-in user,
    /// the encrypted settings and the components folder.
    /// </summary>
    internal static class 通信
    {
        internal static readonly 客户端 客户 = new 客户端();
        internal static bool TTS;

        static string 数据目录 => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "App");

        internal static string 组件目录 => Path.Combine(数据目录, "components") + Path.DirectorySeparatorChar;

        // The server address, "host:port", that the settings page edits.
        internal static string 服务器地址
        {
            get => 配置.读密文("Server", "Address", "127.0.0.1:8620");
            set => 配置.写密文("Server", "Address", value);
        }

        // The version of the installed components, "0" before the first update.
        internal static string 组件版本
        {
            get => 配置.读密文("Components", "Version", "0");
            set => 配置.写密文("Components", "Version", value);
        }

        internal static class 用户
        {
            internal static string 登录账号 = "";
            internal static string 登录密码 = "";
            internal static long 用户编号;
            internal static string 登录失败信息 = "";
        }

        /// <summary>
        /// Settings in a JSON file in the app's data folder, each value AES-encrypted.
        /// </summary>
        internal static class 配置
        {
            static readonly byte[] 密钥 = SHA256.HashData(Encoding.UTF8.GetBytes("App.通信.配置"));

            static string 文件路径 => Path.Combine(数据目录, "settings.json");

            internal static string 读密文(string 节, string 键, string 默认值)
            {
                if (!读取().TryGetValue(节, out var 值表) || !值表.TryGetValue(键, out string 密文))
                {
                    return 默认值;
                }
                byte[] 数据 = Convert.FromBase64String(密文);
                using Aes aes = Aes.Create();
                aes.Key = 密钥;
                return Encoding.UTF8.GetString(aes.DecryptCbc(数据.AsSpan(16), 数据.AsSpan(0, 16)));
            }

            internal static void 写密文(string 节, string 键, string 值)
            {
                var 全部 = 读取();
                if (!全部.TryGetValue(节, out var 值表))
                {
                    全部[节] = 值表 = new Dictionary<string, string>();
                }
                using Aes aes = Aes.Create();
                aes.Key = 密钥;
                byte[] 密文 = aes.EncryptCbc(Encoding.UTF8.GetBytes(值 ?? ""), aes.IV);
                值表[键] = Convert.ToBase64String([.. aes.IV, .. 密文]);
                Directory.CreateDirectory(数据目录);
                File.WriteAllText(文件路径, JsonSerializer.Serialize(全部));
            }

            static Dictionary<string, Dictionary<string, string>> 读取()
            {
                return File.Exists(文件路径)
                    ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(文件路径))
                    : new Dictionary<string, Dictionary<string, string>>();
            }
        }
    }

    /// <summary>
    /// The client to the account server. Each request and reply is one frame: a 4-byte length,
    /// then the bytes (a request is UTF-8 text).
    /// </summary>
    internal class 客户端
    {
        TcpClient 连接;
        Task<bool> 连接任务 = Task.FromResult(false);
        readonly SemaphoreSlim 请求锁 = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Connects in the background to the address in the settings; does nothing when already
        /// started. On connecting while 用户.登录账号 is set, it signs in.
        /// </summary>
        internal void 启动()
        {
            if (连接 != null) return;
            连接 = new TcpClient();
            连接任务 = 连接并登录(连接, 通信.服务器地址);
        }

        async Task<bool> 连接并登录(TcpClient tcp, string 地址)
        {
            try
            {
                int i = 地址.LastIndexOf(':');
                await tcp.ConnectAsync(地址.Substring(0, i), int.Parse(地址.Substring(i + 1))).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(通信.用户.登录账号))
            {
                string 回复 = 字节集.到文本(同步请求(string.Join("\n", "login", 通信.用户.登录账号, 通信.用户.登录密码, 通信.组件版本, 通信.TTS), 10));
                long 编号 = 对象.到长整数(回复, 0);
                if (编号 > 0)
                {
                    通信.用户.用户编号 = 编号;
                }
                else
                {
                    通信.用户.登录失败信息 = 回复;
                }
            }
            return true;
        }

        internal async Task<bool> 等待连接成功(int 秒数)
        {
            Task<bool> 任务 = 连接任务;
            return await Task.WhenAny(任务, Task.Delay(秒数 * 1000)) == 任务 && 任务.Result;
        }

        /// <summary>
        /// Sends one request and returns its reply; empty when none comes in time. One request
        /// at a time.
        /// </summary>
        internal byte[] 同步请求(string 请求, int 秒数)
        {
            TcpClient tcp = 连接;
            if (tcp == null || !请求锁.Wait(秒数 * 1000)) return [];
            try
            {
                NetworkStream 流 = tcp.GetStream();
                流.ReadTimeout = 秒数 * 1000;
                byte[] 数据 = Encoding.UTF8.GetBytes(请求);
                流.Write(BitConverter.GetBytes(数据.Length));
                流.Write(数据);
                byte[] 长度 = new byte[4];
                流.ReadExactly(长度);
                byte[] 回复 = new byte[BitConverter.ToInt32(长度)];
                流.ReadExactly(回复);
                return 回复;
            }
            catch (Exception)
            {
                // A late reply would be taken for the next one, so the connection is dropped.
                tcp.Dispose();
                return [];
            }
            finally
            {
                请求锁.Release();
            }
        }

        internal void 停止()
        {
            连接?.Dispose();
            连接 = null;
            连接任务 = Task.FromResult(false);
        }
    }
}
