using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ObtaNix
{
	/// <summary>
	/// A text box that, as the user types, offers the saved searches containing the text; a click
	/// or Enter on one puts it in the box, and Down moves into the list.
	/// </summary>
	public class autoTextBox : TextBox
	{
		private readonly ListBox _suggestions = new ListBox();
		private readonly Popup _popup;

		public autoTextBox()
		{
			_popup = new Popup() { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false, Child = _suggestions };
			_suggestions.PreviewMouseLeftButtonUp += (s, e) => Pick();
			_suggestions.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter)
					Pick();
			};
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			if (!IsKeyboardFocused)
				return;
			string text = Text.Trim();
			var items = XmlSettings.Instance.Options.SearchItems
				.Where(s => text != "" && s != Text && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			_suggestions.ItemsSource = items;
			_popup.MinWidth = ActualWidth;
			_popup.IsOpen = items.Count > 0;
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (e.Key == Key.Down && _popup.IsOpen)
			{
				_suggestions.SelectedIndex = 0;
				var first = _suggestions.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
				if (first != null)
					first.Focus();
				e.Handled = true;
			}
		}

		private void Pick()
		{
			var item = _suggestions.SelectedItem as string;
			_popup.IsOpen = false;
			if (item != null)
			{
				Text = item;
				CaretIndex = item.Length;
			}
			Focus();
		}
	}
}
