using System.Windows.Controls;

namespace ObtaNix
{
	/// <summary>
	/// The resizable columns of MainWindow; used as a plain ColumnDefinition.
	/// </summary>
	public class ColumnDefinitionExtended : ColumnDefinition
	{
	}
}
