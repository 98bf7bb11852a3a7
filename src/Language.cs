/*
 * Holds one language read from the database, plus view flags: Visible is saved to settings, while
 * Skip and RightToLeft are recomputed for each chapter.
 */
namespace BibleSources
{
	public class Language
	{
		public Language()
		{

		}

		public int ID { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string SelectedOne { get; set; }
		public string SelectedTwo { get; set; }
		public bool Visible { get; set; }
		public bool Skip { get; set; }
		public bool RightToLeft { get; set; }
	}
}
