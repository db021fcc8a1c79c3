/*
 * Builds a registration form in code and drives it. A picker chooses between two account kinds,
 * and its selection reconfigures the account and code entries and decides which validation and
 * request prefix apply. Sending a code and registering follow one pattern: validate locally, call
 * 客户.启动, await 客户.等待连接成功, send one request through 客户.同步请求, call 客户.停止, and treat only a reply
 * equal to GetString138 as success. A successful send starts a 60-step countdown whose
 * CancellationTokenSource, stored in countdownCts, also blocks further sends until it ends or the
 * page is cancelled. Back, cancel and a successful registration all set
 * Application.Current.MainPage back to the LoginPage passed to the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using static Resources.StringTable;
using static 我的模块.字节集;
using static 我的模块.系统;
using static 我的模块.文本;
using static 通信模块.通信;

#pragma warning disable CS1591
namespace App.Views
{
	class RegistrationPage : ContentPage
	{
		private Picker accountTypePicker;

		private Entry accountEntry;

		private Button sendCodeButton;

		private Entry codeEntry;

		private Entry passwordEntry;

		private Entry confirmPasswordEntry;

		private Button registerButton;

		private Button cancelButton;

		/// <summary>
		/// Non-null only between a successful send and the end or cancellation of its countdown;
		/// OnSendCodeClicked returns at once while it is set, so it serves as the resend lock.
		/// </summary>
		private CancellationTokenSource countdownCts;

		/// <summary>
		/// Page restored as MainPage on back, cancel or successful registration; its UserNameEntry
		/// and PasswordEntry are also written after registering.
		/// </summary>
		private LoginPage loginPage;

		public RegistrationPage(LoginPage owner)
		{
			loginPage = owner;
			BuildLayout();
			// Called without await, so the constructor returns before the delayed focus call runs.
			FocusPicker();
		}

		/// <summary>
		/// Each input sits in its own one-row, one-star-column Grid with a 10-unit bottom margin,
		/// and the grids are stacked in a centred VerticalStackLayout with 12-unit spacing that
		/// becomes the page Content.
		/// </summary>
		private void BuildLayout()
		{
			VerticalStackLayout verticalStackLayout = new VerticalStackLayout
			{
				Spacing = 12.0,
				Padding = new Thickness(20.0),
				VerticalOptions = LayoutOptions.Center
			};
			verticalStackLayout.Children.Add(new Label
			{
				Text = GetString79(),
				FontSize = 24.0,
				FontAttributes = FontAttributes.Bold,
				Margin = new Thickness(0.0, 0.0, 0.0, 30.0),
				HorizontalOptions = LayoutOptions.Center
			});
			Grid accountTypeGrid = new Grid
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
			};
			accountTypeGrid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			accountTypeGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			accountTypePicker = new Picker
			{
				Title = GetString80(),
				MinimumHeightRequest = 60.0,
				FontSize = 16.0
			};
			accountTypePicker.Items.Add(GetString81());
			accountTypePicker.Items.Add(GetString82());
			// Index 0 is selected before the handler is subscribed, so OnAccountTypeChanged does
			// not run for this initial choice and the entries keep the first-type settings given
			// below.
			accountTypePicker.SelectedIndex = 0;
			accountTypePicker.SelectedIndexChanged += OnAccountTypeChanged;
			SemanticProperties.SetDescription(accountTypePicker, GetString83());
			accountTypeGrid.Children.Add(accountTypePicker);
			accountTypePicker.SetValue(Grid.RowProperty, 0);
			accountTypePicker.SetValue(Grid.ColumnProperty, 0);
			verticalStackLayout.Children.Add(accountTypeGrid);
			Grid accountGrid = new Grid
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
			};
			accountGrid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			accountGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			// MaxLength 11 and the numeric keyboard match the first account type, the picker's
			// initial selection; OnAccountTypeChanged switches them to 50 and an email keyboard
			// for the second type.
			accountEntry = new Entry
			{
				Placeholder = GetString81(),
				MaxLength = 11,
				FontSize = 16.0,
				MinimumHeightRequest = 60.0,
				Keyboard = Keyboard.Numeric
			};
			SemanticProperties.SetDescription(accountEntry, GetString81());
			accountGrid.Children.Add(accountEntry);
			accountEntry.SetValue(Grid.RowProperty, 0);
			accountEntry.SetValue(Grid.ColumnProperty, 0);
			verticalStackLayout.Children.Add(accountGrid);
			sendCodeButton = new Button
			{
				Text = GetString84(),
				BackgroundColor = Colors.Gray,
				TextColor = Colors.White,
				HeightRequest = 50.0,
				CornerRadius = 8,
				FontSize = 16.0,
				Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
			};
			sendCodeButton.Clicked += OnSendCodeClicked;
			SemanticProperties.SetDescription(sendCodeButton, GetString85());
			verticalStackLayout.Children.Add(sendCodeButton);
			Grid codeGrid = new Grid
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
			};
			codeGrid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			codeGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			// MaxLength 4 matches the exact four-digit check in OnRegisterClicked.
			codeEntry = new Entry
			{
				Placeholder = GetString86(),
				MaxLength = 4,
				FontSize = 16.0,
				MinimumHeightRequest = 60.0,
				Keyboard = Keyboard.Numeric
			};
			SemanticProperties.SetDescription(codeEntry, GetString87());
			codeGrid.Children.Add(codeEntry);
			codeEntry.SetValue(Grid.RowProperty, 0);
			codeEntry.SetValue(Grid.ColumnProperty, 0);
			verticalStackLayout.Children.Add(codeGrid);
			Grid passwordGrid = new Grid
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
			};
			passwordGrid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			passwordGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			// MaxLength 16 matches the upper bound of the 6 to 16 length check in
			// OnRegisterClicked.
			passwordEntry = new Entry
			{
				IsPassword = true,
				Placeholder = GetString88(),
				MaxLength = 16,
				FontSize = 16.0,
				MinimumHeightRequest = 60.0
			};
			SemanticProperties.SetDescription(passwordEntry, GetString89());
			passwordGrid.Children.Add(passwordEntry);
			passwordEntry.SetValue(Grid.RowProperty, 0);
			passwordEntry.SetValue(Grid.ColumnProperty, 0);
			verticalStackLayout.Children.Add(passwordGrid);
			Grid confirmPasswordGrid = new Grid
			{
				Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
			};
			confirmPasswordGrid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			confirmPasswordGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			confirmPasswordEntry = new Entry
			{
				IsPassword = true,
				Placeholder = GetString90(),
				MaxLength = 16,
				FontSize = 16.0,
				MinimumHeightRequest = 60.0
			};
			SemanticProperties.SetDescription(confirmPasswordEntry, GetString91());
			confirmPasswordGrid.Children.Add(confirmPasswordEntry);
			confirmPasswordEntry.SetValue(Grid.RowProperty, 0);
			confirmPasswordEntry.SetValue(Grid.ColumnProperty, 0);
			verticalStackLayout.Children.Add(confirmPasswordGrid);
			Grid buttonGrid = new Grid
			{
				Margin = new Thickness(0.0, 15.0, 0.0, 0.0),
				ColumnSpacing = 15.0
			};
			buttonGrid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			// Two equal star columns split the row evenly: register in column 0, cancel in column
			// 1, 15 units apart.
			buttonGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			buttonGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			registerButton = new Button
			{
				Text = GetString92(),
				BackgroundColor = Colors.Blue,
				TextColor = Colors.White,
				HeightRequest = 60.0,
				CornerRadius = 8,
				FontSize = 18.0
			};
			registerButton.Clicked += OnRegisterClicked;
			cancelButton = new Button
			{
				Text = GetString93(),
				BackgroundColor = Colors.Gray,
				TextColor = Colors.White,
				HeightRequest = 60.0,
				CornerRadius = 8,
				FontSize = 18.0
			};
			cancelButton.Clicked += OnCancelClicked;
			buttonGrid.Children.Add(registerButton);
			registerButton.SetValue(Grid.RowProperty, 0);
			registerButton.SetValue(Grid.ColumnProperty, 0);
			buttonGrid.Children.Add(cancelButton);
			cancelButton.SetValue(Grid.RowProperty, 0);
			cancelButton.SetValue(Grid.ColumnProperty, 1);
			verticalStackLayout.Children.Add(buttonGrid);
			base.Content = verticalStackLayout;
		}

		/// <summary>
		/// Returning true marks the back press as handled, so the default navigation is skipped and
		/// the login page is restored directly.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			Application.Current.MainPage = loginPage;
			loginPage.UserNameEntry.SetSemanticFocus();
			return true;
		}

		private async void FocusPicker()
		{
			await Task.Delay(100);
			accountTypePicker?.SetSemanticFocus();
		}

		/// <summary>
		/// Each branch compares the selected item's text with one of the two picker items and
		/// reconfigures the account entry, send button text and code entry together; if neither
		/// matches, as with a null SelectedItem, only the clearing below runs.
		/// </summary>
		private void OnAccountTypeChanged(object sender, EventArgs e)
		{
			if (accountTypePicker.SelectedItem?.ToString() == GetString81())
			{
				accountEntry.Placeholder = GetString81();
				accountEntry.Keyboard = Keyboard.Numeric;
				accountEntry.MaxLength = 11;
				sendCodeButton.Text = GetString84();
				codeEntry.Placeholder = GetString86();
				SemanticProperties.SetDescription(accountEntry, GetString81());
				SemanticProperties.SetDescription(codeEntry, GetString87());
			}
			else if (accountTypePicker.SelectedItem?.ToString() == GetString82())
			{
				accountEntry.Placeholder = GetString82();
				accountEntry.Keyboard = Keyboard.Email;
				accountEntry.MaxLength = 50;
				sendCodeButton.Text = GetString94();
				codeEntry.Placeholder = GetString95();
				SemanticProperties.SetDescription(accountEntry, GetString82());
				SemanticProperties.SetDescription(codeEntry, GetString96());
			}
			// All four inputs are reset on every type change, so text typed under one account type
			// is not carried over to the other type's rules.
			accountEntry.Text = GetString61();
			codeEntry.Text = GetString61();
			passwordEntry.Text = GetString61();
			confirmPasswordEntry.Text = GetString61();
		}

		private async void OnSendCodeClicked(object sender, EventArgs e)
		{
			// A live countdown means a code was sent recently; further clicks are ignored until
			// StartCountdown's finally block or OnCancelClicked clears countdownCts.
			if (countdownCts != null)
			{
				return;
			}
			string account = accountEntry.Text?.Trim();
			if (string.IsNullOrEmpty(account))
			{
				accountEntry.Focus();
				await 信息框(GetString141(), GetString142(), GetString123(), null, 3);
				return;
			}
			string accountType = accountTypePicker.SelectedItem?.ToString();
			// The first type needs exactly 11 characters that pass 是否为纯数字; a 10-digit value fails
			// the length test even though it is numeric. A type matching neither picker item skips
			// validation here.
			if (accountType == GetString81())
			{
				if (!是否为纯数字(account) || account.Length != 11)
				{
					await 信息框(GetString121(), GetString122(), GetString123(), null, 5);
					accountEntry.Focus();
					return;
				}
			}
			else if (accountType == GetString82() && !是否为邮箱(account))
			{
				await 信息框(GetString124(), GetString122(), GetString123(), null, 5);
				accountEntry.Focus();
				return;
			}
			// The button is disabled for the network round trip and re-enabled on both the
			// connection-failure and reply paths; afterwards the countdown lock, not IsEnabled,
			// prevents resending.
			sendCodeButton.IsEnabled = false;
			客户.启动();
			if (!await 客户.等待连接成功(3))
			{
				客户.停止();
				sendCodeButton.IsEnabled = true;
				await 信息框(GetString133(), GetString131(), GetString123(), null, 5);
				return;
			}
			// GetString143 prefixes the account for the first picker item and GetString144 for
			// anything else, with the trimmed account appended.
			string request = accountType == GetString81() ? GetString143() + account : GetString144() + account;
			string reply = 到文本(客户.同步请求(request, 20));
			客户.停止();
			sendCodeButton.IsEnabled = true;
			// Any reply other than GetString138 is passed as the first argument of 信息框.
			if (reply != GetString138())
			{
				await 信息框(reply, GetString131(), GetString123(), null, 5);
				accountEntry.Focus();
				return;
			}
			countdownCts = new CancellationTokenSource();
			// Not awaited, so the countdown runs while the following 信息框 call is awaited.
			StartCountdown(countdownCts.Token);
			await 信息框(GetString145(), GetString140(), GetString123(), null, 10);
			codeEntry.Focus();
		}

		/// <summary>
		/// Counts down from 60, writing the number plus GetString120 to the button before each
		/// one-second delay: 60, 59, down to 1, then the loop exits after about 60 seconds.
		/// Cancellation is checked only at the loop head, so a cancel takes effect once the current
		/// delay finishes.
		/// </summary>
		private async Task StartCountdown(CancellationToken token)
		{
			int remaining = 60;
			try
			{
				while (remaining > 0 && !token.IsCancellationRequested)
				{
					sendCodeButton.Text = $"{remaining}{GetString120()}";
					await Task.Delay(1000);
					remaining--;
				}
			}
			finally
			{
				// Runs after a normal finish, a cancellation or an exception: restores the label
				// for whichever type is now selected and clears the lock so a new code can be
				// requested.
				sendCodeButton.Text = accountTypePicker.SelectedItem?.ToString() == GetString81() ? GetString84() : GetString94();
				countdownCts?.Dispose();
				countdownCts = null;
			}
		}

		/// <summary>
		/// Checks run in a fixed order (account, code, password, confirmation, match, length,
		/// IsSafeQueryValue) and stop at the first failure; registerButton is disabled at the top
		/// and every exit path re-enables it.
		/// </summary>
		private async void OnRegisterClicked(object sender, EventArgs e)
		{
			registerButton.IsEnabled = false;
			string accountType = accountTypePicker.SelectedItem?.ToString();
			string account = accountEntry.Text?.Trim();
			if (string.IsNullOrEmpty(account))
			{
				accountEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			if (accountType == GetString81() && (!是否为纯数字(account) || account.Length != 11))
			{
				await 信息框(GetString121(), GetString122(), GetString123(), null, 5);
				accountEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			if (accountType == GetString82() && !是否为邮箱(account))
			{
				await 信息框(GetString124(), GetString122(), GetString123(), null, 5);
				accountEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			string code = codeEntry.Text?.Trim();
			if (string.IsNullOrEmpty(code))
			{
				await 信息框(GetString125(), GetString122(), GetString123(), null, 5);
				codeEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			if (!是否为纯数字(code) || code.Length != 4)
			{
				await 信息框(GetString126(), GetString122(), GetString123(), null, 5);
				codeEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			// Unlike account and code, the password is not trimmed, so leading or trailing spaces
			// count toward its length and must also appear in the confirmation.
			string password = passwordEntry.Text;
			if (string.IsNullOrEmpty(password))
			{
				await 信息框(GetString127(), GetString122(), GetString123(), null, 5);
				passwordEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			if (string.IsNullOrEmpty(confirmPasswordEntry.Text))
			{
				await 信息框(GetString128(), GetString122(), GetString123(), null, 5);
				confirmPasswordEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			if (confirmPasswordEntry.Text != password)
			{
				await 信息框(GetString129(), GetString122(), GetString123(), null, 5);
				passwordEntry.Text = GetString61();
				confirmPasswordEntry.Text = GetString61();
				passwordEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			// Allowed length is 6 to 16 inclusive; a 5-character password is rejected here, and
			// both password fields are cleared.
			if (password.Length < 6 || password.Length > 16)
			{
				await 信息框(GetString130(), GetString131(), GetString123(), null, 5);
				passwordEntry.Text = GetString61();
				confirmPasswordEntry.Text = GetString61();
				passwordEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			if (!DataUtilities.IsSafeQueryValue(password))
			{
				await 信息框(GetString132(), GetString131(), GetString123(), null, 5);
				passwordEntry.Text = GetString61();
				confirmPasswordEntry.Text = GetString61();
				passwordEntry.Focus();
				registerButton.IsEnabled = true;
				return;
			}
			客户.启动();
			if (!await 客户.等待连接成功(3))
			{
				客户.停止();
				registerButton.IsEnabled = true;
				await 信息框(GetString133(), GetString131(), GetString123(), null, 5);
				return;
			}
			// Joins GetString134, the selected picker item text, GetString135, the account,
			// GetString136, the code, GetString137 and the password in that order, so the account
			// type is sent as the displayed item string.
			string request = $"{GetString134()}{accountType}{GetString135()}{account}{GetString136()}{code}{GetString137()}{password}";
			string reply = 到文本(客户.同步请求(request, 20));
			客户.停止();
			registerButton.IsEnabled = true;
			if (reply != GetString138())
			{
				await 信息框(reply, GetString131(), GetString123(), null, 5);
				accountEntry.Focus();
				return;
			}
			// On success the login page gets the new account as its user name and GetString61 as
			// its password, becomes MainPage, and has OnLoginClicked invoked with a null sender
			// and null arguments.
			await 信息框(GetString139(), GetString140(), GetString123(), null, 5);
			loginPage.UserNameEntry.Text = account;
			loginPage.PasswordEntry.Text = GetString61();
			Application.Current.MainPage = loginPage;
			loginPage.OnLoginClicked(null, null);
		}

		/// <summary>
		/// Cancels and disposes any running countdown before leaving; StartCountdown's loop then
		/// stops at its next head check, and its finally block finds countdownCts already null.
		/// </summary>
		private async void OnCancelClicked(object sender, EventArgs e)
		{
			if (countdownCts != null)
			{
				countdownCts.Cancel();
				countdownCts.Dispose();
				countdownCts = null;
			}
			Application.Current.MainPage = loginPage;
			// Focus moves to the login user name 100 ms after the MainPage swap, not at once as in
			// OnBackButtonPressed.
			await Task.Delay(100);
			loginPage.UserNameEntry.SetSemanticFocus();
		}
	}
}
