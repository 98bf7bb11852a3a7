/*
 * Holds one book's ID, chapter count, short and full display names and a color string. Note that
 * the constructor takes the short name before the full name.
 */
namespace BibleSources
{

	public class Book
	{
		public Book(int id, int chapterscount, string shortname, string name, string color)
		{
			ID = id;
			ChaptersCount = chapterscount;
			Name = name;
			ShortName = shortname;
			Color = color;
		}
		public int ID { get; set; }
		public int ChaptersCount { get; set; }
		public string Name { get; set; }
		public string ShortName { get; set; }
		public string Color { get; set; }
	}
}
