using System.Windows;

namespace ObtaNix
{
	/// <summary>
	/// Asks the parental code of the protected channels.
	/// </summary>
	public partial class frmChannelCode : Window
	{
		public frmChannelCode(Window owner)
		{
			this.Owner = owner;
			InitializeComponent();
			var icon = Utils.GetIcon();
			if (icon != null)
				this.Icon = icon;
			txtCode.Focus();
		}

		public string ParentCode
		{
			get { return txtCode.Password.Trim(); }
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// As in userLogin, an empty code does not close the dialog.
			if (ParentCode != "")
				DialogResult = true;
		}
	}
}
