/*
 * Shows one chapter in every language stored in a read-only SQLite file, with one grid row per
 * verse and one column per language. The constructor blocks until the database file exists, then
 * reads the language titles, which fixes the table and grid columns once. Choosing a book or
 * chapter sets CurrentBook and CurrentChapter and calls ShowChapter, which reloads the verses into
 * the shared DataTable behind the grid. Every database access locks locker and opens and closes
 * the single static connection, and the chosen languages and font size are kept in user settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace BibleSources
{
	/// <summary>
	///     Логика взаимодействия для MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Combined with Environment.CurrentDirectory in the constructor, so the file is looked for
		/// in the working directory.
		/// </summary>
		public static string DatabaseFileName = "bible.db3";

		public List<int> Chapters;
		public List<Language> Languages;

		/// <summary>
		/// Highest verse number in the last loaded chapter; it sets the row count and the first
		/// dimension of the text matrix.
		/// </summary>
		private int VerseCount;
		/// <summary>
		/// Highest language ID read at startup, not the number of languages; each text is stored at
		/// index ID minus one, so IDs below 1 cannot be indexed.
		/// </summary>
		private int LanguageCount;
		private readonly object locker = new object();

		public static string DatabaseFullPath, DatabaseFilePath;
		public static SQLiteConnection connection;

		public bool InitializeComponentIsComplete = false;
		public class Verse
		{
			public Verse()
			{

			}

			public int Language { get; set; }
			public int Number { get; set; }
			public string Text { get; set; }
		}
		/// <summary>
		/// The lazy .*? stops at the first closing bracket, so "&lt;b&gt;x&lt;/b&gt;" loses both
		/// tags and keeps "x".
		/// </summary>
		private static readonly Regex HtmlTagRegex = new Regex("<.*?>", RegexOptions.Compiled);
		/// <summary>
		/// Chapter count per book, indexed by book ID minus one; its length decides how many books
		/// BuildBooks creates.
		/// </summary>
		private static readonly int[] BookChapterCounts = new[]
		{
			50, 40, 27, 36, 34, 24, 21, 4, 31, 24, 22, 25, 29, 36, 10, 13, 10, 42, 150, 31, 12, 8, 66,
			52, 5, 48, 12, 14, 3, 9, 1, 4, 7, 3, 3, 3, 2, 14, 4, 28, 16, 24, 21, 28, 5, 5, 3, 5, 1, 1, 1,
			16, 16, 13, 6, 6, 4, 4, 5, 3, 6, 4, 3, 1, 13, 22,
		};

		private int CurrentBook = 1;
		private int CurrentChapter = 1;
		private readonly string MainTitle = Properties.Resources.Title;
		private readonly DataTable VersesTable = new DataTable();
		/// <summary>
		/// Grid column i+1 matches Languages[i] because both are added in the same loop, after the
		/// number column.
		/// </summary>
		private readonly Dictionary<int, DataColumn> languageColumns = new Dictionary<int, DataColumn>();
		private readonly Style leftCellStyle = CreateCellStyle(TextAlignment.Left);
		private readonly Style rightCellStyle = CreateCellStyle(TextAlignment.Right);
		private readonly Style wrapTextStyle = CreateWrapTextStyle();
		/// <summary>
		/// Debounces settings writes: each slider change restarts the timer, so the size is saved
		/// only after 500 ms without movement.
		/// </summary>
		private readonly DispatcherTimer fontSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		private DataColumn numberColumn;
		/// <summary>
		/// True while an ApplyFontSize call is queued, so a burst of slider changes triggers only
		/// one grid re-layout.
		/// </summary>
		private bool fontUpdateQueued;
		/// <summary>
		/// Set while the chapter list is replaced, so ChapterListBox's own SelectionChanged does
		/// not load the same chapter a second time.
		/// </summary>
		private bool suppressSelectionEvents;
		private List<Book> books;

		public MainWindow()
		{
			InitializeComponent();
			QrCaption.Text = Properties.Resources.DownloadApp;
			DatabaseFilePath = Environment.CurrentDirectory;
			DatabaseFullPath = System.IO.Path.Combine(DatabaseFilePath, DatabaseFileName);
			connection = new SQLiteConnection($"Data Source={DatabaseFullPath}; Read Only=True; ");

			// Any dialog result other than true closes the window and returns early, so
			// InitializeComponentIsComplete stays false and every handler ignores events.
			while (!System.IO.File.Exists(DatabaseFullPath))
			{
				var window = new LoadBaseWindow();
				if (window.ShowDialog() != true) //modal window, waiting result 
				{
					Close();
					return;
				}
			}

			Title = MainTitle;
			// The slider event raised by this assignment is ignored because the flag is still
			// false, so the grid font size is set directly on the next line.
			FontSizeSlider.Value = Properties.Settings.Default.FontSize;
			VersesGridView.FontSize = FontSizeSlider.Value;
			fontSaveTimer.Tick += delegate
			{
				SaveFontSize();
			};

			BookListBox.ItemsSource = Books;// берём названия книг из Книг
			Chapters = new List<int>(); //названия глав
			ChapterListBox.ItemsSource = Chapters;

			GetLanguages(); // список языков из базы
			VersesGridView.DataContext = VersesTable;
			// Set last, because the handlers that use Languages, the grid or settings check this
			// flag first.
			InitializeComponentIsComplete = true;
		}

		protected override void OnClosed(EventArgs e)
		{
			// Writes a debounced save that is still pending, which would otherwise be lost when
			// the timer stops.
			if (InitializeComponentIsComplete && fontSaveTimer.IsEnabled)
			{
				SaveFontSize();
			}

			fontSaveTimer.Stop();
			connection?.Dispose();
			base.OnClosed(e);
		}

		private void FontSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (!InitializeComponentIsComplete)
			{
				return;
			}

			// Stop and then Start restarts the full 500 ms interval.
			fontSaveTimer.Stop();
			fontSaveTimer.Start();

			if (!fontUpdateQueued)
			{
				fontUpdateQueued = true;
				// Queued at Background priority so the grid re-layout runs after pending input,
				// merging quick slider ticks into one update.
				Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplyFontSize));
			}
		}

		private void FontSizeSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			if (!InitializeComponentIsComplete)
			{
				return;
			}

			// When the drag ends, the size is applied and saved at once instead of waiting for the
			// queued update and the timer.
			ApplyFontSize();
			SaveFontSize();
		}

		private void ApplyFontSize()
		{
			fontUpdateQueued = false;
			var fontSize = FontSizeSlider.Value;
			if (Math.Abs(VersesGridView.FontSize - fontSize) > 0.001)
			{
				VersesGridView.FontSize = fontSize;
			}
		}

		private void SaveFontSize()
		{
			fontSaveTimer.Stop();
			var fontSize = FontSizeSlider.Value;
			// Skips the settings write when the value has not changed by more than 0.001.
			if (Math.Abs(Properties.Settings.Default.FontSize - fontSize) > 0.001)
			{
				Properties.Settings.Default.FontSize = fontSize;
				Properties.Settings.Default.Save();
			}
		}

		private void GetLanguages()
		{
			try
			{
				// A null result means no usable saved choice, and then every language starts
				// visible.
				var savedVisibles = ParseVisibleLanguages(Properties.Settings.Default.VisibleLang);
				LanguageCount = 0;
				Languages = new List<Language>();
				languageColumns.Clear();

				// The number column is column 0 in both the DataTable and the grid, which is why
				// language columns are addressed as index + 1 elsewhere.
				numberColumn = VersesTable.Columns.Add("col0");
				VersesGridView.Columns.Add(new DataGridTextColumn
				{
					Header = "№",
					Binding = new Binding("[col0]"),
					Width = new DataGridLength(1, DataGridLengthUnitType.SizeToCells)
				});

				lock (locker)
				{
					connection.Open();
					try
					{
						using (var command = connection.CreateCommand())
						{
							command.CommandText = "SELECT [source],[languagetitle] FROM [languagetitles] WHERE [language]=@language ORDER BY [sort];";
							// Titles come in the interface language, ordered by sort; this order
							// fixes the column order.
							command.Parameters.AddWithValue("@language", Properties.Resources.Language);

							using (var dataReader = command.ExecuteReader())
							{
								while (dataReader.Read())
								{
									var newLanguage = new Language();
									newLanguage.ID = Convert.ToInt32(dataReader["source"]);
									newLanguage.Name = dataReader["languagetitle"].ToString();
									newLanguage.Visible = savedVisibles == null || savedVisibles.Contains(newLanguage.ID);
									newLanguage.Skip = false;
									newLanguage.RightToLeft = false;
									// For example, IDs 1, 2 and 5 give LanguageCount 5, so the
									// text matrix has five columns and slots 3 and 4 stay null.
									if (newLanguage.ID > LanguageCount)
									{
										LanguageCount = newLanguage.ID;
									}
									Languages.Add(newLanguage);
									var columnName = "col" + newLanguage.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
									// A repeated ID would repeat the column name; Columns.Add
									// throws on that, and the error reaches CatchBaseException.
									languageColumns[newLanguage.ID] = VersesTable.Columns.Add(columnName);
									VersesGridView.Columns.Add(new DataGridTextColumn
									{
										Header = newLanguage.Name,
										Binding = new Binding("[" + columnName + "]"),
										Width = new DataGridLength(50, DataGridLengthUnitType.Star),
										Visibility = newLanguage.Visible ? Visibility.Visible : Visibility.Hidden,
										ElementStyle = wrapTextStyle,
										CellStyle = leftCellStyle
									});
								}
							}
						}
					}
					finally
					{
						connection.Close();
					}
				}
				LanguageListBox.ItemsSource = Languages;
			}
			catch (Exception ex)
			{
				CatchBaseException(ex);
			}
		}

		/// <summary>
		/// Example: "1,x,3" yields {1,3}; empty or whitespace input, or input with no valid number,
		/// yields null, meaning show all languages.
		/// </summary>
		private static HashSet<int> ParseVisibleLanguages(string saved)
		{
			if (string.IsNullOrWhiteSpace(saved)) return null;
			var ids = new HashSet<int>();
			foreach (var token in saved.Split(','))
			{
				int id;
				if (int.TryParse(token, out id)) ids.Add(id);
			}
			return ids.Count > 0 ? ids : null;
		}

		/// <summary>
		/// Any load failure closes the connection, shows the message and then closes the window.
		/// </summary>
		private void CatchBaseException(Exception ex)
		{
			if (connection != null) connection.Close();
			MessageBox.Show("База повреждена" + "\n\n" + ex.Message, "База повреждена", MessageBoxButton.OK, MessageBoxImage.Hand);
			Close();
		}

		private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			UpdateVisibles();
		}

		private void CheckBox_Checked(object sender, RoutedEventArgs e)
		{
			UpdateVisibles();
		}
		/// <summary>
		/// An empty selection is saved as an empty string, which ParseVisibleLanguages reads back
		/// as null, so unchecking every language shows all of them at the next start.
		/// </summary>
		private void UpdateVisibles()
		{
			if (!InitializeComponentIsComplete || Languages == null) return;

			var visibleIds = new List<string>();
			for (var i = 0; i < Languages.Count; i++)
			{
				var l = Languages[i];
				VersesGridView.Columns[i + 1].Visibility = l.Visible ? Visibility.Visible : Visibility.Hidden;
				if (l.Visible) visibleIds.Add(l.ID.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}

			Properties.Settings.Default.VisibleLang = string.Join(",", visibleIds);
			Properties.Settings.Default.Save();
		}

		private void LoadVerses()
		{
			if ((CurrentBook <= 0) | (CurrentChapter <= 0)) return;

			try
			{
				var loadedVerses = new List<Verse>();
				var newVerseCount = 0;

				lock (locker)
				{
					connection.Open();
					try
					{
						using (var command = connection.CreateCommand())
						{
							// The positional parameters are added in the order book, then chapter.
							command.CommandText = "SELECT [language],[verse],[text] FROM [verses] WHERE book=? AND chapter=?;";
							command.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = CurrentBook });
							command.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = CurrentChapter });

							using (var dataReader = command.ExecuteReader())
							{
								while (dataReader.Read())
								{
									var newVerse = new Verse();
									newVerse.Language = Convert.ToInt32(dataReader[0]);
									newVerse.Number = Convert.ToInt32(dataReader[1]);
									newVerse.Text = StripHTML(dataReader[2].ToString());

									if (newVerse.Number > newVerseCount) newVerseCount = newVerse.Number;
									loadedVerses.Add(newVerse);
								}
							}
						}
					}
					finally
					{
						connection.Close();
					}
				}
				// Verse numbers are expected to run from 1; a gap still gets a row, so verses 1, 2
				// and 4 give four rows, and row 3 is empty.
				VerseCount = newVerseCount;
				var verseLanguageTexts = new string[VerseCount, LanguageCount];
				foreach (var verse in loadedVerses)
				{
					// Skips verses whose number or language falls outside the matrix instead of
					// throwing.
					if ((verse.Number < 1) | (verse.Language < 1) | (verse.Language > LanguageCount)) continue;
					verseLanguageTexts[verse.Number - 1, verse.Language - 1] = verse.Text;
				}

				// BeginLoadData suspends notifications and constraints while all rows are rebuilt,
				// and the finally block turns them back on.
				VersesTable.BeginLoadData();
				try
				{
					VersesTable.Clear();
					for (var verseIndex = 0; verseIndex < VerseCount; verseIndex++)
					{
						var row = VersesTable.NewRow();
						row[numberColumn] = (verseIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

						foreach (var language in Languages)
						{
							var verseText = verseLanguageTexts[verseIndex, language.ID - 1];
							// A missing translation becomes an empty string; otherwise the text is
							// trimmed.
							row[languageColumns[language.ID]] = verseText == null ? "" : verseText.Trim();
						}

						VersesTable.Rows.Add(row);
					}
				}
				finally
				{
					VersesTable.EndLoadData();
				}

				for (var i = 0; i < Languages.Count; i++)
				{
					var language = Languages[i];
					// Only the language with ID 4 is right-aligned, and only in books numbered
					// below 40.
					language.RightToLeft = language.ID == 4 && CurrentBook < 40;
					// Skip is true when the chapter has no verses or this language has no text for
					// verse 1.
					language.Skip = VerseCount == 0 || string.IsNullOrEmpty(verseLanguageTexts[0, language.ID - 1]);

					var desiredStyle = language.RightToLeft ? rightCellStyle : leftCellStyle;
					var column = VersesGridView.Columns[i + 1];
					// The style is assigned only when it changes, so unchanged columns are not
					// restyled.
					if (!ReferenceEquals(column.CellStyle, desiredStyle))
					{
						column.CellStyle = desiredStyle;
					}
				}
			}
			catch (Exception ex)
			{
				CatchBaseException(ex);
			}
		}
		public static string StripHTML(string input)
		{
			if (input.IndexOf('<') < 0) return input;
			return HtmlTagRegex.Replace(input, string.Empty);
		}

		// тип главы (в каких-то языках бывают псалмы)
		string GetChapterType(int book)
		{
			// Book 19 uses the psalm label; every other book uses the chapter label.
			if (book == 19)
				return Properties.Resources.psalm;
			return Properties.Resources.chapter;
		}

		// название главы для списков: "Псалом 3"
		string GetChapterNumberTitle(int book, int chapter)
		{
			return GetChapterType(book) + " " + chapter.ToString();
		}

		#region Handlers

		private void BookListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var index = BookListBox.SelectedIndex; if (index < 0) return;
			// A book's ID is its list position plus one, so the list must keep BookChapterCounts
			// order.
			CurrentBook = index + 1; CurrentChapter = 1;
			Chapters = Enumerable.Range(1, Books[index].ChaptersCount).ToList();
			suppressSelectionEvents = true;
			try
			{
				ChapterListBox.ItemsSource = Chapters;
				// берём названия глав книги
				ChapterListBox.SelectedIndex = 0;
			}
			finally
			{
				suppressSelectionEvents = false;
			}
			// Loads the chapter once, here, because the chapter list's event was suppressed.
			ShowChapter();
		}
		private void ChapterListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (suppressSelectionEvents) return;
			// Reads the book from the list box, not from CurrentBook.
			var index = BookListBox.SelectedIndex;
			var chapter = ChapterListBox.SelectedIndex;
			if ((index < 0) | (chapter < 0)) return;
			CurrentBook = index + 1; CurrentChapter = 1 + chapter;
			ShowChapter();
		}

		private void ShowChapter()
		{
			Title = MainTitle + " - " + Books[CurrentBook - 1].Name + " - " + CurrentChapter;
			LoadVerses();
			// Selects and scrolls to the first verse, but only when the chapter has rows.
			if (VersesGridView.Items.Count > 0)
			{
				VersesGridView.SelectedIndex = 0;
				VersesGridView.ScrollIntoView(VersesGridView.SelectedItem);
			}
		}

		#endregion

		private void VersesGridView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
		}

		private void ContextMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var text = new StringBuilder();
			// The first line names the book and chapter; each selected cell is then added on its
			// own line.
			text.Append(Books[CurrentBook - 1].Name).Append(", ").Append(GetChapterNumberTitle(CurrentBook, CurrentChapter));

			// Cells are ordered by row and then by column, whatever order they were selected in;
			// cells whose row or column can no longer be found are dropped.
			foreach (var item in VersesGridView.SelectedCells
				.Select(c => new { Cell = c, Row = VersesGridView.Items.IndexOf(c.Item), Col = VersesGridView.Columns.IndexOf(c.Column) })
				.Where(item => item.Row >= 0 && item.Col >= 0)
				.OrderBy(item => item.Row)
				.ThenBy(item => item.Col))
			{
				var view = item.Cell.Item as DataRowView;
				if (view == null) continue;
				// A grid column index maps back to Languages[Col - 1], matching the order in which
				// the columns were added.
				var columnName = item.Col == 0 ? "col0" : "col" + Languages[item.Col - 1].ID.ToString(System.Globalization.CultureInfo.InvariantCulture);

				text.AppendLine();
				// Verse-number cells get a large bullet and the word for verse; text cells get a
				// small bullet and the language name after the text.
				if (item.Col > 0) text.Append("•"); else text.Append("●").Append(Properties.Resources.verse).Append(" ");
				text.Append(Convert.ToString(view[columnName]));
				if (item.Col > 0) text.Append(" (").Append(Languages[item.Col - 1].Name).Append(")");
			}
			try
			{
				// Clipboard.SetText can throw COMException when the clipboard is held by another
				// process; in that case the copy is silently dropped.
				Clipboard.SetText(text.ToString());
			}
			catch (COMException)
			{
			}
		}

		public List<Book> Books
		{
			// Built on first access and cached for all later reads.
			get { return books ?? (books = BuildBooks()); }
		}

		private static List<Book> BuildBooks()
		{
			var list = new List<Book>(BookChapterCounts.Length);
			for (var i = 0; i < BookChapterCounts.Length; i++)
			{
				var id = i + 1;
				// Two-digit suffix: book 7 reads the resource keys shortbookname07 and bookname07.
				var suffix = id.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
				list.Add(new Book(
					id,
					BookChapterCounts[i],
					Properties.Resources.ResourceManager.GetString("shortbookname" + suffix, Properties.Resources.Culture),
					Properties.Resources.ResourceManager.GetString("bookname" + suffix, Properties.Resources.Culture),
					GetBookColor(id)));
			}
			return list;
		}

		/// <summary>
		/// Maps ranges of consecutive IDs to colors; IDs above 65 get the same color as the first
		/// range.
		/// </summary>
		private static string GetBookColor(int id)
		{
			if (id <= 5) return "#AA0000";
			if (id <= 14) return "#2B2B00";
			if (id <= 22) return "#00AA00";
			if (id <= 39) return "#0000AA";
			if (id <= 44) return "#AA6F00";
			if (id <= 65) return "#720CAF";
			return "#AA0000";
		}

		/// <summary>
		/// The same two cell styles are shared by all columns and swapped per language in
		/// LoadVerses.
		/// </summary>
		private static Style CreateCellStyle(TextAlignment alignment)
		{
			return new Style(typeof(DataGridCell))
			{
				Setters = { new Setter(TextBlock.TextAlignmentProperty, alignment) }
			};
		}

		private static Style CreateWrapTextStyle()
		{
			return new Style(typeof(TextBlock))
			{
				Setters = { new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap) }
			};
		}
	}
}
