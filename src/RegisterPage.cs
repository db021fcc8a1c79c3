/*
 * Builds a registration form in code and drives three server exchanges from its buttons: a
 * user-name check, a request for an SMS code, and the final registration. Each exchange uses the
 * shared 通信模块.通信.客户 client in the same order: start it, wait for a connection with argument 3,
 * send one synchronous request with argument 20, then stop it on every path. The page keeps two
 * pieces of state. 忙碌 guards the register handler, and 倒计时取消 marks a running 60-step resend
 * countdown. Leaving the page, whether by back, cancel or a successful registration, makes the
 * LoginPage passed to the constructor the MainPage again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Resources;

namespace App.Views
{
    internal class RegisterPage : ContentPage
    {
        // UI控件
        private Entry UserNameEntry;
        private Button CheckUserNameButton;
        private Entry PasswordEntry;
        private Entry ConfirmPasswordEntry;
        private Entry PhoneEntry;
        private Button SendCodeButton;
        private Entry CodeEntry;
        private Button RegisterButton;
        private Button CancelButton;

        // 状态变量
        private CancellationTokenSource 倒计时取消 = null;
        /// <summary>
        /// Only the register handler sets this flag, and its finally block clears it; the user-name
        /// check only reads it and returns early while a registration is running.
        /// </summary>
        private bool 忙碌 = false; // 忙碌标志，防止重复提交

        // 记录打开本页的登录页
        private readonly LoginPage 来源页;

        /// <summary>
        /// The login page is kept so that every exit can restore it as MainPage, and so that a
        /// successful registration can fill it in and log in.
        /// </summary>
        public RegisterPage(LoginPage 来源)
        {
            this.来源页 = 来源;
            this.Title = StringTable.GetString97();
            InitializeComponent();
            // The focus call runs after InitializeComponent because it needs UserNameEntry to
            // exist. It is async void, so the constructor returns before focus is set.
            this.FocusUserNameEntry();
        }

        /// <summary>
        /// The entry MaxLength values (10, 16, 11, 4) cap typing. The handlers still check lengths
        /// themselves: 11 digits for the phone number, 4 for the code, and 6 to 16 characters for
        /// the password.
        /// </summary>
        private void InitializeComponent()
        {
            var 主布局 = new VerticalStackLayout
            {
                Spacing = 15,
                Padding = new Thickness(20),
                VerticalOptions = LayoutOptions.Start
            };

            var 标题 = new Label
            {
                Text = StringTable.GetString97(),
                FontSize = 24,
                HorizontalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 0, 0, 20)
            };
            主布局.Children.Add(标题);

            // 账号输入
            this.UserNameEntry = new Entry
            {
                Placeholder = StringTable.GetString98(),
                MaxLength = 10,
                ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                FontSize = 16,
                MinimumHeightRequest = 50
            };
            主布局.Children.Add(this.UserNameEntry);

            // 检查账号按钮
            this.CheckUserNameButton = new Button
            {
                Text = StringTable.GetString99(),
                BackgroundColor = Colors.Gray,
                TextColor = Colors.White,
                HeightRequest = 50,
                CornerRadius = 5,
                FontSize = 16
            };
            主布局.Children.Add(this.CheckUserNameButton);

            // 密码输入
            this.PasswordEntry = new Entry
            {
                Placeholder = StringTable.GetString100(),
                IsPassword = true,
                MaxLength = 16,
                FontSize = 16,
                MinimumHeightRequest = 50
            };
            主布局.Children.Add(this.PasswordEntry);

            // 确认密码输入
            this.ConfirmPasswordEntry = new Entry
            {
                Placeholder = StringTable.GetString90(),
                IsPassword = true,
                MaxLength = 16,
                FontSize = 16,
                MinimumHeightRequest = 50
            };
            主布局.Children.Add(this.ConfirmPasswordEntry);

            // 手机号输入
            this.PhoneEntry = new Entry
            {
                Placeholder = StringTable.GetString101(),
                MaxLength = 11,
                Keyboard = Keyboard.Numeric,
                FontSize = 16,
                MinimumHeightRequest = 50
            };
            主布局.Children.Add(this.PhoneEntry);

            // 获取验证码按钮
            this.SendCodeButton = new Button
            {
                Text = StringTable.GetString84(),
                BackgroundColor = Colors.Gray,
                TextColor = Colors.White,
                HeightRequest = 50,
                CornerRadius = 5,
                FontSize = 16
            };
            主布局.Children.Add(this.SendCodeButton);

            // 验证码输入
            this.CodeEntry = new Entry
            {
                Placeholder = StringTable.GetString86(),
                MaxLength = 4,
                Keyboard = Keyboard.Numeric,
                FontSize = 16,
                MinimumHeightRequest = 50
            };
            主布局.Children.Add(this.CodeEntry);

            // 按钮行
            var 按钮行 = new HorizontalStackLayout
            {
                Spacing = 15,
                HorizontalOptions = LayoutOptions.Fill
            };

            this.RegisterButton = new Button
            {
                Text = StringTable.GetString102(),
                BackgroundColor = Colors.Blue,
                TextColor = Colors.White,
                HeightRequest = 50,
                CornerRadius = 5,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            按钮行.Children.Add(this.RegisterButton);

            this.CancelButton = new Button
            {
                Text = StringTable.GetString103(),
                BackgroundColor = Colors.Gray,
                TextColor = Colors.White,
                HeightRequest = 50,
                CornerRadius = 5,
                FontSize = 16,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            按钮行.Children.Add(this.CancelButton);

            // 将按钮行添加到主布局
            主布局.Children.Add(按钮行);

            this.Content = 主布局;

            // 事件绑定
            this.CheckUserNameButton.Clicked += this.OnCheckUserNameClicked;
            this.SendCodeButton.Clicked += this.OnSendCodeClicked;
            this.RegisterButton.Clicked += this.OnRegisterClicked;
            this.CancelButton.Clicked += this.OnCancelClicked;
        }

        /// <summary>
        /// 禁止返回时，强制回到登录页
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Returning true below marks the back press as handled, so no default back navigation
            // runs. Swapping MainPage is the only way out.
            Application.Current.MainPage = this.来源页;
            this.来源页.UserNameEntry.SetSemanticFocus();
            return true; // 拦截返回
        }

        private async void FocusUserNameEntry()
        {
            // Waits 100 ms before asking for focus instead of focusing during construction, while
            // the page is still being shown.
            await Task.Delay(100);
            this.UserNameEntry?.SetSemanticFocus();
        }

        private async void OnCheckUserNameClicked(object 发送者, EventArgs 事件)
        {
            if (忙碌) return;

            // The button stays disabled for the whole exchange and is re-enabled on each exit
            // path, so repeated taps do not open overlapping requests.
            this.CheckUserNameButton.IsEnabled = false;
            string 用户名 = this.UserNameEntry.Text?.Trim();
            if (string.IsNullOrEmpty(用户名))
            {
                await 我的模块.系统.信息框(StringTable.GetString146(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                this.UserNameEntry.Focus();
                this.CheckUserNameButton.IsEnabled = true;
                return;
            }
            if (!DataUtilities.MatchesPattern(用户名))
            {
                await 我的模块.系统.信息框(StringTable.GetString147(), StringTable.GetString131(), StringTable.GetString123(), null, 5);
                this.UserNameEntry.Focus();
                this.CheckUserNameButton.IsEnabled = true;
                return;
            }

            var 客户 = 通信模块.通信.客户;
            客户.启动();
            if (!await 客户.等待连接成功(3))
            {
                // Stops the client even when it never connected, so the next handler starts from a
                // stopped client.
                客户.停止();
                this.CheckUserNameButton.IsEnabled = true;
                await 我的模块.系统.信息框(StringTable.GetString133(), StringTable.GetString131(), StringTable.GetString123(), null, 5);
                return;
            }
            byte[] 响应 = 客户.同步请求(StringTable.GetString148() + 用户名, 20);
            // A reply that cannot be turned into an integer becomes -1, the same value as the
            // error branch. For example, a reply of "0" gives 0 and falls through to the success
            // message, while "abc" gives -1.
            int 结果 = 我的模块.文本.到整数(我的模块.字节集.到文本(响应), -1);
            客户.停止();
            this.CheckUserNameButton.IsEnabled = true;
            if (结果 == -1)
            {
                await 我的模块.系统.信息框(StringTable.GetString149(), StringTable.GetString131(), StringTable.GetString123(), null, 5);
                this.UserNameEntry.Focus();
                return;
            }
            // Any positive result is shown as a rejection and sends focus back to the user name.
            // Only exactly 0 moves focus on to the password entry.
            if (结果 > 0)
            {
                await 我的模块.系统.信息框(StringTable.GetString150() + 用户名 + StringTable.GetString151(), StringTable.GetString142(), StringTable.GetString123(), null, 5);
                this.UserNameEntry.Focus();
                return;
            }
            await 我的模块.系统.信息框(StringTable.GetString150() + 用户名 + StringTable.GetString152(), StringTable.GetString140(), StringTable.GetString123(), null, 10);
            this.PasswordEntry.Focus();
        }

        private async void OnSendCodeClicked(object 发送者, EventArgs 事件)
        {
            // A non-null token source means a countdown is running, so taps are ignored until
            // RunCountdownAsync or OnCancelClicked clears the field.
            if (倒计时取消 != null) return;
            string 手机号 = this.PhoneEntry.Text?.Trim();
            if (string.IsNullOrEmpty(手机号))
            {
                this.PhoneEntry.Focus();
                await 我的模块.系统.信息框(StringTable.GetString168(), StringTable.GetString142(), StringTable.GetString123(), null, 3);
                return;
            }
            if (!我的模块.文本.是否为纯数字(手机号) || 手机号.Length != 11)
            {
                await 我的模块.系统.信息框(StringTable.GetString169(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                this.PhoneEntry.Focus();
                return;
            }

            this.SendCodeButton.IsEnabled = false;
            var 客户 = 通信模块.通信.客户;
            客户.启动();
            if (!await 客户.等待连接成功(3))
            {
                客户.停止();
                this.SendCodeButton.IsEnabled = true;
                await 我的模块.系统.信息框(StringTable.GetString133(), StringTable.GetString131(), StringTable.GetString123(), null, 5);
                return;
            }
            string 响应 = 我的模块.字节集.到文本(客户.同步请求(StringTable.GetString170() + 手机号, 20));
            客户.停止();
            // Any reply other than the StringTable.GetString138 value counts as failure, and the
            // raw reply text is shown to the user as the message.
            if (响应 != StringTable.GetString138())
            {
                this.SendCodeButton.IsEnabled = true;
                await 我的模块.系统.信息框(响应, StringTable.GetString131(), StringTable.GetString123(), null, 5);
                this.PhoneEntry.Focus();
                return;
            }

            倒计时取消 = new CancellationTokenSource();
            // The countdown is started without being awaited, so it runs on while the 30-unit
            // message box below is open.
            _ = RunCountdownAsync(倒计时取消.Token);
            // The format check above already guarantees 11 characters, so the first branch always
            // runs. It takes characters 7 to 10, for example "12345678901" gives "8901".
            string 尾4位 = 手机号.Length >= 11 ? 手机号.Substring(7, 4) : StringTable.GetString171();
            await 我的模块.系统.信息框(StringTable.GetString172() + 尾4位 + StringTable.GetString173(), StringTable.GetString140(), StringTable.GetString123(), null, 30);
            this.CodeEntry.Focus();
        }

        private async void OnRegisterClicked(object 发送者, EventArgs 事件)
        {
            // Setting the flag before the first await closes the window in which a second tap
            // could start another registration.
            if (忙碌) return;
            忙碌 = true;

            try
            {
                // All three action buttons are disabled together. The finally block re-enables
                // them no matter which return is taken.
                this.RegisterButton.IsEnabled = false;
                this.CheckUserNameButton.IsEnabled = false;
                this.SendCodeButton.IsEnabled = false;

                string 用户名 = this.UserNameEntry.Text?.Trim();
                if (string.IsNullOrEmpty(用户名))
                {
                    await 我的模块.系统.信息框(StringTable.GetString146(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                    this.UserNameEntry.Focus();
                    return;
                }
                if (!DataUtilities.MatchesPattern(用户名))
                {
                    await 我的模块.系统.信息框(StringTable.GetString147(), StringTable.GetString131(), StringTable.GetString123(), null, 5);
                    this.UserNameEntry.Focus();
                    return;
                }
                string 当前密码 = this.PasswordEntry.Text;
                if (string.IsNullOrEmpty(当前密码))
                {
                    await 我的模块.系统.信息框(StringTable.GetString127(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                    this.PasswordEntry.Focus();
                    return;
                }
                if (string.IsNullOrEmpty(this.ConfirmPasswordEntry.Text))
                {
                    await 我的模块.系统.信息框(StringTable.GetString128(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                    this.ConfirmPasswordEntry.Focus();
                    return;
                }
                // The match check comes before the length and content checks. Each password
                // failure resets both password entries, so the user retypes both.
                if (this.ConfirmPasswordEntry.Text != 当前密码)
                {
                    await 我的模块.系统.信息框(StringTable.GetString129(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                    this.PasswordEntry.Text = StringTable.GetString61();
                    this.ConfirmPasswordEntry.Text = StringTable.GetString61();
                    this.PasswordEntry.Focus();
                    return;
                }
                if (当前密码.Length < 6 || 当前密码.Length > 16)
                {
                    await 我的模块.系统.信息框(StringTable.GetString130(), StringTable.GetString131(), StringTable.GetString123(), null, 5);
                    this.PasswordEntry.Text = StringTable.GetString61();
                    this.ConfirmPasswordEntry.Text = StringTable.GetString61();
                    this.PasswordEntry.Focus();
                    return;
                }
                // The password goes into the request string unchanged, so it must pass
                // DataUtilities.IsSafeQueryValue first. The user name is only checked with
                // MatchesPattern.
                if (!DataUtilities.IsSafeQueryValue(当前密码))
                {
                    await 我的模块.系统.信息框(StringTable.GetString132(), StringTable.GetString131(), StringTable.GetString123(), null, 5);
                    this.PasswordEntry.Text = StringTable.GetString61();
                    this.ConfirmPasswordEntry.Text = StringTable.GetString61();
                    this.PasswordEntry.Focus();
                    return;
                }
                string 绑定手机号 = this.PhoneEntry.Text?.Trim();
                if (string.IsNullOrEmpty(绑定手机号))
                {
                    await 我的模块.系统.信息框(StringTable.GetString153(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                    this.PhoneEntry.Focus();
                    return;
                }
                if (!我的模块.文本.是否为纯数字(绑定手机号) || 绑定手机号.Length != 11)
                {
                    await 我的模块.系统.信息框(StringTable.GetString154(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                    this.PhoneEntry.Focus();
                    return;
                }
                string 验证码 = this.CodeEntry.Text?.Trim();
                if (string.IsNullOrEmpty(验证码))
                {
                    await 我的模块.系统.信息框(StringTable.GetString155(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                    this.CodeEntry.Focus();
                    return;
                }
                if (!我的模块.文本.是否为纯数字(验证码) || 验证码.Length != 4)
                {
                    await 我的模块.系统.信息框(StringTable.GetString156(), StringTable.GetString122(), StringTable.GetString123(), null, 5);
                    this.CodeEntry.Focus();
                    return;
                }

                // The button caption changes only after validation succeeds, and finally restores
                // it to the StringTable.GetString102 text.
                this.RegisterButton.Text = StringTable.GetString157();
                var 客户 = 通信模块.通信.客户;
                客户.启动();
                if (!await 客户.等待连接成功(3))
                {
                    客户.停止();
                    await 我的模块.系统.信息框(StringTable.GetString133(), StringTable.GetString131(), StringTable.GetString123(), null, 5);
                    return;
                }
                // The request is one string made by alternating StringTable pieces with the user
                // name, password, phone number and code. The reply bytes are parsed into a
                // key/value dictionary and read through the StringTable.GetString162 key.
                var 结果 = DataUtilities.ParseQueryBytes(
                    客户.同步请求(
                        StringTable.GetString158() + 用户名 +
                        StringTable.GetString159() + 当前密码 +
                        StringTable.GetString160() + 绑定手机号 +
                        StringTable.GetString136() + 验证码 +
                        StringTable.GetString161(), 20
                    )
                );
                客户.停止();
                if (!结果.TryGetValue(StringTable.GetString162(), out var 状态))
                {
                    await 我的模块.系统.信息框(StringTable.GetString163(), StringTable.GetString164(), StringTable.GetString123(), null, 10);
                    return;
                }
                // Success is signalled by the same StringTable.GetString138 value that
                // OnSendCodeClicked treats as success.
                if (状态 == StringTable.GetString138())
                {
                    await 我的模块.系统.信息框(StringTable.GetString165(), StringTable.GetString140(), StringTable.GetString123(), null, 5);
                    // Fills the login page with the new credentials and turns on both of its
                    // switches. It then makes that page MainPage and calls its login handler
                    // directly with null sender and args.
                    this.来源页.UserNameEntry.Text = 用户名;
                    this.来源页.PasswordEntry.Text = 当前密码;
                    this.来源页.RememberSwitch.IsToggled = true;
                    this.来源页.AutoLoginSwitch.IsToggled = true;
                    Application.Current.MainPage = this.来源页;
                    this.来源页.OnLoginClicked(null, null);
                }
                else
                {
                    // Shows the reply's message entry, falling back to the
                    // StringTable.GetString167 text when the reply has no such key.
                    await 我的模块.系统.信息框(结果.GetValueOrDefault(StringTable.GetString166(), StringTable.GetString167()), StringTable.GetString164(), StringTable.GetString123(), null, 10);
                }
            }
            finally
            {
                忙碌 = false;
                this.RegisterButton.IsEnabled = true;
                this.RegisterButton.Text = StringTable.GetString102();
                this.CheckUserNameButton.IsEnabled = true;
                this.SendCodeButton.IsEnabled = true;
            }
        }

        private async void OnCancelClicked(object 发送者, EventArgs 事件)
        {
            // Stops any running countdown and clears the field before leaving. The countdown loop
            // sees the cancellation at its next check.
            if (this.倒计时取消 != null)
            {
                this.倒计时取消.Cancel();
                this.倒计时取消.Dispose();
                this.倒计时取消 = null;
            }
            Application.Current.MainPage = this.来源页;
            // Same 100 ms pause as FocusUserNameEntry, here giving the login page time to become
            // MainPage before its user-name entry is focused.
            await Task.Delay(100);
            this.来源页.UserNameEntry.SetSemanticFocus();
        }

        private async Task RunCountdownAsync(CancellationToken 取消令牌)
        {
            // Counts 60 steps of about one second each. The caption shows the remaining count
            // followed by the StringTable.GetString120 text, from 60 down to 1.
            int 计数 = 60;
            try
            {
                while (计数 > 0 && !取消令牌.IsCancellationRequested)
                {
                    this.SendCodeButton.Text = $"{计数}{StringTable.GetString120()}";
                    await Task.Delay(1000);
                    计数--;
                }
            }
            finally
            {
                // Runs after the count reaches zero or after cancellation. It restores the
                // caption, re-enables the button and clears the token source, so OnSendCodeClicked
                // accepts a new request.
                this.SendCodeButton.Text = StringTable.GetString84();
                this.SendCodeButton.IsEnabled = true;
                this.倒计时取消?.Dispose();
                this.倒计时取消 = null;
            }
        }
    }
}
