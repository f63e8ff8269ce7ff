/*
 * Login dialog that prefills the user name and password and shows an error line in red when a
 * message is given. It sets DialogResult to true only when both trimmed fields are non-empty.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ObtaNix
{
	/// <summary>
	/// Interaction logic for userLogin.xaml
	/// </summary>
	public partial class userLogin : Window
	{
		public userLogin(string User, string Password, string ErrorMessage, Window owner)
		{
			this.Owner = owner;
			InitializeComponent();

            var i = Utils.GetIcon();
            if (i != null)
            {
                this.Icon = i;
            }

            this.UserName = User;
			this.UserPassword = Password;

			if (ErrorMessage!=null)
			{
				var s = string.Format("Ошибка: {0}", ErrorMessage);
				this.lblError.Text = s;
				this.lblError.Foreground = Brushes.Red;
				this.lblError.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// The getters trim the text, so whitespace-only input counts as empty in Button_Click.
		/// </summary>
		public string UserName
		{
			get { return this.txtUserName.Text.Trim(); }
			set { this.txtUserName.Text = value; }
		}

		public string UserPassword
		{
			get { return this.txtUserPassword.Password.Trim(); }
			set { this.txtUserPassword.Password = value; }
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// With either field empty the click does nothing and the window stays open. Setting
			// DialogResult closes a window shown with ShowDialog.
			if (this.UserName!="" && this.UserPassword!="")
				DialogResult = true;
		}
	}
}
