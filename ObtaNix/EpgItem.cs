/*
 * Plain data holder for one program-guide row, with every field kept as text.
 */
namespace ObtaNix
{
	public class EpgItem
	{
		public string TimeStart { get; set; }
		public string Program { get; set; }
		public string Description { get; set; }
		public string TimeInfo { get; set; }
	}
}
