/*
 * Builds a sign-in page in code and drives the login flow from it. The constructor lays out the
 * entries, switches and buttons. LoadSavedLogin then fills them from values read through 通信.配置.读密文
 * and may start a login at once. OnLoginClicked checks the input, copies it into 通信.用户 and awaits
 * StartLogin, which starts 通信.客户 and polls 通信.用户 every 100 ms until 用户编号 turns positive, the
 * account is cleared, or 10 seconds pass. On success SaveLogin writes the values back through 写密文
 * and OpenMainWindow replaces the app's main page; on failure a message box is shown, and while an
 * attempt runs the login button's own text marks that a second click cancels it.
 */
using System;
using Tools;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using FontAttributes = Microsoft.Maui.Controls.FontAttributes;
using Switch = Microsoft.Maui.Controls.Switch;
using Resources;
using 主模块;
using 通信模块;
using 我的模块;

namespace App.Views
{
    internal class LoginPage : ContentPage
    {
        /// <summary>
        /// Holds the account name, capped at 16 characters and filled by LoadSavedLogin from the
        /// stored value.
        /// </summary>
        internal Entry UserNameEntry;
        /// <summary>
        /// A restored password never appears here: LoadSavedLogin puts one asterisk per character
        /// in this entry, while the real text stays in 通信.用户.登录密码.
        /// </summary>
        internal Entry PasswordEntry;
        internal Switch RememberSwitch;
        internal Switch AutoLoginSwitch;
        /// <summary>
        /// Stays enabled during an attempt. When its Text equals StringTable.GetString182(),
        /// OnLoginClicked treats the next click as a cancel.
        /// </summary>
        Button loginButton;
        Button settingsButton;
        Button homeButton;
        Button componentCheckButton;
        /// <summary>
        /// Set by the cancel branch of OnLoginClicked and reset when StartLogin starts the client.
        /// It keeps StartLogin from showing the failure box after the user cancels.
        /// </summary>
        bool loginCancelled;

        public LoginPage()
        {
            // Layout must come first, because LoadSavedLogin writes into the controls that
            // InitializeLayout creates and may call OnLoginClicked, which uses loginButton.
            InitializeLayout();
            LoadSavedLogin();
        }

        void InitializeLayout()
        {
            VerticalStackLayout layout = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(20),
                VerticalOptions = LayoutOptions.Center
            };

            var titleLabel = new Label
            {
                Text = StringTable.GetString104(),
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 0, 0, 30),
                HorizontalOptions = LayoutOptions.Center
            };

            layout.Children.Add(titleLabel);

            // Each entry sits in a one-row grid whose single star column takes the full width of
            // the stack.
            Grid userNameGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            userNameGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            userNameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            UserNameEntry = new Entry
            {
                Placeholder = StringTable.GetString105(),
                MaxLength = 16,
                FontSize = 16,
                MinimumHeightRequest = 60
            };
            SemanticProperties.SetDescription(UserNameEntry, StringTable.GetString106());

            userNameGrid.Children.Add(UserNameEntry);
            Grid.SetRow(UserNameEntry, 0);
            Grid.SetColumn(UserNameEntry, 0);

            layout.Children.Add(userNameGrid);

            Grid passwordGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            passwordGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            passwordGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            PasswordEntry = new Entry
            {
                IsPassword = true,
                Placeholder = StringTable.GetString107(),
                MaxLength = 16,
                FontSize = 16,
                MinimumHeightRequest = 60
            };
            SemanticProperties.SetDescription(PasswordEntry, StringTable.GetString108());

            passwordGrid.Children.Add(PasswordEntry);
            Grid.SetRow(PasswordEntry, 0);
            Grid.SetColumn(PasswordEntry, 0);

            layout.Children.Add(passwordGrid);

            // The switch goes in auto-sized column 0 and its label in auto-sized column 1, so the
            // label sits right beside the switch.
            Grid rememberGrid = new Grid
            {
                Margin = new Thickness(0, 5, 0, 5)
            };
            rememberGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rememberGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Switch
            rememberGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            RememberSwitch = new Switch();
            SemanticProperties.SetDescription(RememberSwitch, StringTable.GetString109());
            // Scale enlarges the rendered switch by 20 percent without changing the space it takes
            // in layout.
            RememberSwitch.Scale = 1.2;

            // The label repeats the switch's description string and is InputTransparent, so it
            // takes no touches itself.
            var rememberLabel = new Label
            {
                Text = StringTable.GetString109(),
                VerticalOptions = LayoutOptions.Center,
                FontSize = 16,
                InputTransparent = true
            };
            读屏.设置可见性(rememberLabel, false);

            rememberGrid.Children.Add(RememberSwitch);
            Grid.SetRow(RememberSwitch, 0);
            Grid.SetColumn(RememberSwitch, 0);
            rememberGrid.Children.Add(rememberLabel);
            Grid.SetRow(rememberLabel, 0);
            Grid.SetColumn(rememberLabel, 1);

            layout.Children.Add(rememberGrid);

            Grid autoLoginGrid = new Grid
            {
                Margin = new Thickness(0, 5, 0, 5)
            };
            autoLoginGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            autoLoginGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            autoLoginGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            AutoLoginSwitch = new Switch();
            SemanticProperties.SetDescription(AutoLoginSwitch, StringTable.GetString110());
            AutoLoginSwitch.Scale = 1.2;

            var autoLoginLabel = new Label
            {
                Text = StringTable.GetString110(),
                VerticalOptions = LayoutOptions.Center,
                FontSize = 16,
                InputTransparent = true
            };
            读屏.设置可见性(autoLoginLabel, false);

            autoLoginGrid.Children.Add(AutoLoginSwitch);
            Grid.SetRow(AutoLoginSwitch, 0);
            Grid.SetColumn(AutoLoginSwitch, 0);
            autoLoginGrid.Children.Add(autoLoginLabel);
            Grid.SetRow(autoLoginLabel, 0);
            Grid.SetColumn(autoLoginLabel, 1);

            layout.Children.Add(autoLoginGrid);

            Grid buttonGrid = new Grid
            {
                Margin = new Thickness(0, 15, 0, 0),
                ColumnSpacing = 15
            };
            buttonGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Two star columns split the width left after the 15-unit ColumnSpacing evenly between
            // the login and settings buttons.
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            loginButton = new Button
            {
                Text = StringTable.GetString111(),
                BackgroundColor = Colors.Blue,
                TextColor = Colors.White,
                HeightRequest = 60,
                CornerRadius = 8,
                FontSize = 18
            };

            settingsButton = new Button
            {
                Text = StringTable.GetString112(),
                BackgroundColor = Colors.Gray,
                TextColor = Colors.White,
                HeightRequest = 60,
                CornerRadius = 8,
                FontSize = 18
            };

            buttonGrid.Children.Add(loginButton);
            Grid.SetRow(loginButton, 0);
            Grid.SetColumn(loginButton, 0);
            buttonGrid.Children.Add(settingsButton);
            Grid.SetRow(settingsButton, 0);
            Grid.SetColumn(settingsButton, 1);

            layout.Children.Add(buttonGrid);

            Grid linkGrid = new Grid
            {
                Margin = new Thickness(0, 15, 0, 0),
                ColumnSpacing = 15
            };
            linkGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            linkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            homeButton = new Button
            {
                Text = StringTable.GetString113(),
                BackgroundColor = Colors.Transparent,
                TextColor = Colors.Gray,
                FontSize = 16,
                HeightRequest = 50
            };

            componentCheckButton = new Button
            {
                Text = StringTable.GetString114(),
                BackgroundColor = Colors.Transparent,
                TextColor = Colors.Gray,
                FontSize = 16,
                HeightRequest = 50
            };

            linkGrid.Children.Add(homeButton);
            Grid.SetRow(homeButton, 0);
            Grid.SetColumn(homeButton, 0);
            linkGrid.Children.Add(componentCheckButton);
            Grid.SetRow(componentCheckButton, 0);
            Grid.SetColumn(componentCheckButton, 1);

            layout.Children.Add(linkGrid);

            Content = layout;

            loginButton.Clicked += OnLoginClicked;
            settingsButton.Clicked += OnSettingsClicked;
            homeButton.Clicked += OnHomeClicked;
            componentCheckButton.Clicked += OnComponentCheckClicked;
            RememberSwitch.Toggled += OnRememberToggled;
            AutoLoginSwitch.Toggled += OnAutoLoginToggled;
        }

        protected override bool OnBackButtonPressed()
        {
            程序.退出();
            // Returning true marks the back press as handled, so the page's default back
            // navigation does not run after 程序.退出.
            return true;
        }

        void LoadSavedLogin()
        {
            // Every read uses section StringTable.GetString115() with one key per field and passes
            // StringTable.GetString61() as the third argument.
            UserNameEntry.Text = 通信.配置.读密文(StringTable.GetString115(), StringTable.GetString106(), StringTable.GetString61());
            // A switch is on only when its stored value equals StringTable.GetString116(). Any
            // other value, including the StringTable.GetString119() that SaveLogin writes, leaves
            // it off.
            RememberSwitch.IsToggled = 通信.配置.读密文(StringTable.GetString115(), StringTable.GetString109(), StringTable.GetString61()) == StringTable.GetString116();
            AutoLoginSwitch.IsToggled = 通信.配置.读密文(StringTable.GetString115(), StringTable.GetString110(), StringTable.GetString61()) == StringTable.GetString116();
            long lastLoginTime = 对象.到长整数(通信.配置.读密文(StringTable.GetString115(), StringTable.GetString117(), StringTable.GetString61()), 0L);

            // elapsed is the current 时间.取时间戳(true) value minus the one SaveLogin stored after its
            // last successful login.
            long elapsed = 时间.取时间戳(true) - lastLoginTime;

            // This is integer division. An elapsed value of 2,678,400 gives 31 and returns here,
            // leaving the password blank with no auto-login; 2,678,399 gives 30 and goes on.
            if (elapsed / 86400 > 30) return;
            通信.用户.登录密码 = 通信.配置.读密文(StringTable.GetString115(), StringTable.GetString118(), StringTable.GetString61());
            // The entry gets one asterisk per stored character, so a six-character password shows
            // as ******. OnLoginClicked recognises this pattern and keeps 登录密码 as it is.
            PasswordEntry.Text = new string('*', 通信.用户.登录密码.Length);

            // Auto-login runs only when the switch was restored on and the masked entry is not
            // empty.
            if (AutoLoginSwitch.IsToggled && !string.IsNullOrEmpty(PasswordEntry.Text))
            {
                 // Passing null for sender and args is harmless because OnLoginClicked reads
                 // neither. Since it is async void, the constructor goes on as soon as that method
                 // reaches its first await.
                 OnLoginClicked(null, null); 
            }
        }

        void SaveLogin()
        {
            通信.配置.写密文(StringTable.GetString115(), StringTable.GetString106(), UserNameEntry.Text);
            // The remember flag is always rewritten. The password is kept only when remembering is
            // on; otherwise a password saved earlier is cleared.
            if (RememberSwitch.IsToggled)
            {
                通信.配置.写密文(StringTable.GetString115(), StringTable.GetString118(), 通信.用户.登录密码);
                通信.配置.写密文(StringTable.GetString115(), StringTable.GetString109(), StringTable.GetString116());
            }
            else
            {
                通信.配置.写密文(StringTable.GetString115(), StringTable.GetString118(), StringTable.GetString61());
                通信.配置.写密文(StringTable.GetString115(), StringTable.GetString109(), StringTable.GetString119());
            }
            // The auto-login flag is rewritten on every successful login, whether or not
            // remembering is on.
            通信.配置.写密文(StringTable.GetString115(), StringTable.GetString110(), AutoLoginSwitch.IsToggled ? StringTable.GetString116() : StringTable.GetString119());
            通信.配置.写密文(StringTable.GetString115(), StringTable.GetString117(), 时间.取时间戳(true).ToString()); //写登录时间
        }

        async Task StartLogin()
        {
            await Task.Delay(100);
            // A cancel during the delay has already cleared the account: the client is not started.
            if (string.IsNullOrEmpty(通信.用户.登录账号)) return;

            通信.TTS = MathUtils.TTS;
            // Reset here, after the account check, so a cancel from an earlier attempt does not
            // hide this attempt's failure box.
            loginCancelled = false;
            通信.客户.启动();

            var stopwatch = Stopwatch.StartNew();

            // Polls every 100 ms, so the 10000 ms cut-off allows about 100 checks. Order matters:
            // a cleared account ends the loop before 用户编号 is looked at, and success is checked
            // before the timeout, so a positive 用户编号 on the last poll still counts.
            while (true)
            {
                await Task.Delay(100);

                if (string.IsNullOrEmpty(通信.用户.登录账号))
                {
                    break;
                }
                if (通信.用户.用户编号 > 0)
                {
                    // Values are written only here, after success, so a failed attempt never
                    // overwrites the saved values or the last login time.
                    SaveLogin();

                    // Returns at once so the failure handling below never runs after the main
                    // window is shown.
                    await OpenMainWindow();
                    return;
                }
                if (stopwatch.ElapsedMilliseconds >= 10000)
                {
                    break;
                }
            }

            // Reached after a cancel, a cleared account or a timeout. When the failure text equals
            // StringTable.GetString175(), a dialog with argument 20 is shown. A false answer calls
            // 程序.退出; otherwise 顺序更新.立即更新 is awaited before the general failure check below.
            if (通信.用户.登录失败信息 == StringTable.GetString175())
            {
                if (!await 系统.信息框(StringTable.GetString176(), StringTable.GetString177(), StringTable.GetString178(), StringTable.GetString179(), 20))
                {
                    程序.退出();
                    return;
                }
                await 顺序更新.立即更新();
            }

            // A user cancel sets loginCancelled, so no message appears in that case. Otherwise the
            // client is stopped and the failure text is shown, or StringTable.GetString180() when
            // that text is null or empty.
            if (通信.用户.用户编号 == 0 && !loginCancelled)
            {
                通信.客户.停止();
                await 系统.信息框(string.IsNullOrEmpty(通信.用户.登录失败信息) ? StringTable.GetString180() : 通信.用户.登录失败信息, StringTable.GetString181(), StringTable.GetString123(), null, 10);

                // Resetting the text keeps a later attempt from showing this attempt's message.
                通信.用户.登录失败信息 = StringTable.GetString61();

            }
        }

        internal async void OnLoginClicked(object? sender, EventArgs e)
        {
            // While an attempt runs, the button's Text is GetString182(), so this click is a
            // cancel. It stops the client and clears 登录账号, which ends StartLogin's polling loop at
            // its next check.
            if (loginButton.Text == StringTable.GetString182())
            {
                通信.客户.停止();
                loginCancelled = true;
                通信.用户.登录账号 = StringTable.GetString61();
                loginButton.Text = StringTable.GetString111();
                读屏.朗读(StringTable.GetString111());
                return;
            }
            // The button takes its cancel text and the entries lock before the input is checked.
            // Each empty-field branch below undoes both before showing its message.
            loginButton.Text = StringTable.GetString182();
            UserNameEntry.IsEnabled=false;
            PasswordEntry.IsEnabled = false;

            if (string.IsNullOrEmpty(UserNameEntry.Text))
            {
                loginButton.Text = StringTable.GetString111();
                UserNameEntry.IsEnabled = true;
                PasswordEntry.IsEnabled = true;
                await 系统.信息框(StringTable.GetString183(), StringTable.GetString142(), StringTable.GetString123(), null, 10);
                UserNameEntry.Focus();
                return;
            }
            if (string.IsNullOrEmpty(PasswordEntry.Text))
            {
                loginButton.Text = StringTable.GetString111();
                UserNameEntry.IsEnabled = true;
                PasswordEntry.IsEnabled = true;
                await 系统.信息框(StringTable.GetString184(), StringTable.GetString142(), StringTable.GetString123(), null, 10);
                PasswordEntry.Focus();
                return;
            }
            // The switches and the home and settings buttons lock only once the input is valid.
            // loginButton stays enabled so it can act as cancel.
            RememberSwitch.IsEnabled = false;
            AutoLoginSwitch.IsEnabled = false;
            homeButton.IsEnabled = false;
            settingsButton.IsEnabled = false;

            读屏.朗读( StringTable.GetString185());
            通信.用户.登录账号 = UserNameEntry.Text; 
            // An entry made only of asterisks is taken as the masked value from LoadSavedLogin, so
            // 登录密码 keeps the restored password. Any other text replaces it.
            if (PasswordEntry.Text != new string('*', PasswordEntry.Text.Length))
            {
                通信.用户.登录密码=PasswordEntry.Text; 
            }
            await StartLogin();

            // Once StartLogin returns, whatever the outcome, every control is unlocked and the
            // button text is restored.
            UserNameEntry.IsEnabled = true;
            PasswordEntry.IsEnabled = true;
            RememberSwitch.IsEnabled = true;
            AutoLoginSwitch.IsEnabled = true;
            homeButton.IsEnabled = true;
            settingsButton.IsEnabled = true;

            loginButton.Text = StringTable.GetString111();
        }

        void OnSettingsClicked(object? sender, EventArgs e)
        {
            // Replaces the whole MainPage rather than pushing onto a navigation stack, and hands
            // this instance to the new page.
            Application.Current.MainPage = new SettingsPage(this);
        }

        void OnHomeClicked(object? sender, EventArgs e)
        {
            Application.Current.MainPage = new HomePage(this);
        }

        async void OnComponentCheckClicked(object? sender, EventArgs e)
        {
            // The message is StringTable.GetString187() joined with the result of 文件.是否存在 on the
            // path 通信.组件目录 + StringTable.GetString186().
            await 系统.信息框(StringTable.GetString187() + 文件.是否存在(通信.组件目录 + StringTable.GetString186()),
                           StringTable.GetString188(), StringTable.GetString123(), null, 0);
        }

        void OnRememberToggled(object? sender, ToggledEventArgs e)
        {
        }

        void OnAutoLoginToggled(object? sender, ToggledEventArgs e)
        {
        }

        async Task OpenMainWindow()
        {
            // 检查升级 is awaited before the main window is built. The new 主窗口 is then stored in slot
            // 0 of 窗口组 and made the MainPage, replacing this page.
            await 主窗口.检查升级();

            主窗口.窗口组[0] = new 主窗口(StringTable.GetString174());
            Application.Current.MainPage = 主窗口.窗口组[0];
        }
    }
}
