/*
 * Builds the local SQLite Bible database in a dialog window. Start_Click runs FinalLoadData on a
 * thread, and FinalLoadData starts LoadData and waits for it to finish before switching the
 * buttons. LoadData asks the server for the language list with XMLDataSet(0), creates the tables,
 * then downloads each language's verses as XML, writes them row by row, and adds indexes at the
 * end. Progress text and bar values reach the UI through Dispatcher.BeginInvoke. If any step
 * fails, the catch closes the connection and deletes the database file. Window_Closing returns
 * true in DialogResult only after a full load; otherwise it asks to confirm, aborts the threads
 * and returns false.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Data.SQLite;

namespace BibleSources
{
    /// <summary>
    /// Логика взаимодействия для LoadBaseWindow.xaml
    /// </summary>
    public partial class LoadBaseWindow: Window
    {
        /// <summary>
        /// loadThread runs LoadData and finalLoadThread runs FinalLoadData. IsLoadComplete becomes
        /// true only after every table, index and VACUUM step has succeeded.
        /// </summary>
        public Thread loadThread, finalLoadThread;
        public bool IsLoadComplete;
        /// <summary>
        /// Static, so it is shared by all instances, and each new window replaces it with a
        /// connection to the current MainWindow.DatabaseFullPath.
        /// </summary>
        public static SQLiteConnection connection;

        public LoadBaseWindow()
        {
            InitializeComponent();
            // ServicePointManager.SecurityProtocol is process-wide, so this setting applies to
            // every web request the application makes, not only to this window's requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // loadThread does the load and finalLoadThread waits for it. A Thread can be started
            // only once, which is why Start hides its button before starting finalLoadThread.
            loadThread = new Thread(LoadData);
            finalLoadThread = new Thread(FinalLoadData);
            Title = "Загрузка базы";
            // Only the connection object is built here; the file is not touched until LoadData
            // calls Open.
            connection = new SQLiteConnection("Data Source=" + MainWindow.DatabaseFullPath + ";");
        }

        private void LoadData()
        {
            // Narrows the process-wide protocol set by the constructor to TLS 1.2 alone for this
            // and any later requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // maxlanguageindex receives the highest source number from the titles and sets how
            // many verse downloads follow.
            int languageindex = 0;
            int maxlanguageindex = 0;
            // Opened before the try block, so a failure to open the connection is not handled by
            // the catch below.
            connection.Open();

            try
            {
                //Загрузка языков
                DataSet xdata = XMLDataSet(0);
                // XMLDataSet returns null after it has already shown its own error box, so this
                // only stops the load.
                if (xdata == null)
                {
                    throw new ApplicationException("Не удалось получить список переводов");
                }

                //Создаём таблицы
                SetIndicator("Создаём таблицы...");
                // None of these uses IF NOT EXISTS. If the file already holds these tables, the
                // first CREATE throws, and the catch then deletes the file.
                string[] createtables = new string[]
                {
                    "CREATE TABLE [languagetitles] (source INTEGER (2), language NTEXT, languagetitle NTEXT, sort INTEGER (2), description TEXT);",
                    "CREATE TABLE [verses] (language INTEGER, book INTEGER, chapter INTEGER, verse INTEGER, text NTEXT);",
                    "CREATE TABLE [android_metadata] (locale TEXT DEFAULT 'en_US');",
                    "CREATE TABLE [strong_greek] (id INT PRIMARY KEY, word VARCHAR, description TEXT);",
                    "CREATE TABLE [strong_hebrew] (id INT PRIMARY KEY, word VARCHAR, description TEXT);"
                };
                foreach (string s in createtables)
                {
                    using (SQLiteCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = s;
                        cmd.ExecuteNonQuery();
                    }
                }
                //Заполняем заголовки
                SetIndicator("Заполняем заголовки...");
                // ReadXml names each table after the repeating XML element, so a response without
                // languagetitles elements gives no such table.
                if (xdata.Tables.Contains("languagetitles"))
                {
                    foreach (DataRow dr in xdata.Tables["languagetitles"].Rows)
                    {
                        using (SQLiteCommand cmd = connection.CreateCommand())
                        {
                            int ind = Convert.ToInt32(dr["source"]);
                            // The verse loop later asks for every index from 1 up to this maximum,
                            // whatever values appear in between.
                            if (maxlanguageindex < ind) maxlanguageindex = ind;
                            // The SQLite "?" placeholders are positional, so the Parameters.Add
                            // calls must stay in column order.
                            cmd.CommandText = "INSERT INTO [languagetitles] ([source], [language], [languagetitle], [sort], [description]) VALUES (?, ?, ?, ?, ?)";
                            cmd.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = ind });
                            cmd.Parameters.Add(new SQLiteParameter(DbType.String) { Value = dr["language"].ToString() });
                            cmd.Parameters.Add(new SQLiteParameter(DbType.String) { Value = dr["languagetitle"].ToString() });
                            cmd.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = Convert.ToInt32(dr["sort"]) });
                            cmd.Parameters.Add(new SQLiteParameter(DbType.String) { Value = dr["description"].ToString() });
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                else
                {
                    throw new ApplicationException("Не удалось получить заголовки");
                }

                //Заполняем таблицы
                int versenumber = 0;
                int booknumber = 0;
                int chapternumber = 0;
                // Clear empties the rows, and xdata is then replaced by a fresh DataSet for each
                // language.
                xdata.Clear();
                SetIndicator("Заполняем таблицы...");
                // Switches the bar from indeterminate to a 0 to 100 scale for the verse phase.
                SetProgressMode(false);
                SetProgressValue(0);
                // Gives each language 66 book slots, so onevalue is the percent per book. With 2
                // languages, onevalue = 100 / 132 ≈ 0.758.
                double onevalue = maxlanguageindex * 66;
                onevalue = 100.0 / onevalue;
                double calcvalue = 1;
                // Indices must be contiguous. A missing index makes XMLDataSet return null and the
                // load stop with an exception.
                for (languageindex = 1; languageindex <= maxlanguageindex; languageindex++)
                {
                    xdata = XMLDataSet(languageindex);
                    if (xdata != null)
                    {
                        if (xdata.Tables.Contains("verses"))
                        {
                            foreach (DataRow dr in xdata.Tables["verses"].Rows)
                            {
                                using (SQLiteCommand cmd = connection.CreateCommand())
                                {
                                    versenumber = Convert.ToInt32(dr["verse"]);
                                    booknumber = Convert.ToInt32(dr["book"]);
                                    chapternumber = Convert.ToInt32(dr["chapter"]);

                                    cmd.CommandText = "INSERT INTO [verses] ([language], [book], [chapter], [verse], [text]) VALUES (? ,?, ?, ?, ?);";
                                    cmd.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = languageindex });
                                    cmd.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = booknumber });
                                    cmd.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = chapternumber });
                                    cmd.Parameters.Add(new SQLiteParameter(DbType.Int32) { Value = versenumber });
                                    cmd.Parameters.Add(new SQLiteParameter(DbType.String) { Value = dr["text"].ToString() });
                                    cmd.ExecuteNonQuery();

                                    // Progress is measured by book, not verse. With 2 languages,
                                    // language 2 and book 33 give (1*66 + 33) * 0.758 ≈ 75%.
                                    calcvalue = ((languageindex - 1) * 66 + booknumber) * onevalue;
                                    string position = "Пишем: Текст "+languageindex.ToString() + "; Книга " + booknumber.ToString() + "; Глава " + chapternumber.ToString() + "; Стих " + versenumber.ToString()+"; ";
                                    // One indicator and bar update is queued to the UI thread for
                                    // every inserted verse.
                                    SetIndicator(position + " " + Math.Round(calcvalue, 0) + "%");
                                    SetProgressValue(calcvalue);
                                }
                            }
                        }
                        else
                        {
                            throw new ApplicationException("Не удалось получить данные");
                        }
                    }
                    else
                    {
                        throw new ApplicationException("Не удалось получить перевод с индексом "+ languageindex.ToString());
                    }
                    xdata.Clear();
                }

                //Создаём индексы
                SetIndicator("Создаём индексы...");
                // The indexes are created after the bulk inserts, so the inserts do not pay for
                // index upkeep. VACUUM runs last to compact the finished file.
                string[] createindexes = new string[]
                {
                    "CREATE INDEX [languages_source] ON [languagetitles] (source); ",
                    "CREATE INDEX [languages_language] ON [languagetitles] (language); ",
                    "CREATE INDEX [verses_language] ON [verses] (language); ",
                    "CREATE INDEX [verses_book] ON [verses] (book); ",
                    "CREATE INDEX [verses_chapter] ON [verses] (chapter); ",
                    "CREATE INDEX [verses_verse] ON [verses] (verse); ",
                    "VACUUM"
                };
                foreach (string s in createindexes)
                {
                    using (SQLiteCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = s;
                        cmd.ExecuteNonQuery();
                    }
                }
                // The connection is closed before the flag is set, so a caller that sees
                // IsLoadComplete finds the file already released.
                connection.Close();
                IsLoadComplete = true;
                SetIndicator("Готово");
            }
            catch (Exception xErr)
            {
                // On any failure, the partly built file is removed, so an incomplete database is
                // not left behind. The error text stays visible in the indicator.
                SetIndicator("Ошибка. "+xErr.Message);
                CloseConnection();
                DeleteBase();
                return;
            }
        }
        /// <summary>
        /// POSTs a form body to the ServerUrl setting and parses the reply with DataSet.ReadXml.
        /// Index 0 returns the language titles and 1..n return the verses. Any exception shows a
        /// message box on the calling thread and returns null.
        /// </summary>
        public DataSet XMLDataSet(int languageID)
        {
            try
            {
                string url = Properties.Settings.Default.ServerUrl;
                // The only value is an integer, so the body needs no URL encoding.
                string content = "download=1&language="+languageID.ToString();

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";

                byte[] bytes = Encoding.UTF8.GetBytes(content);
                // ContentLength must be set before GetRequestStream, and it must match the byte
                // count written.
                request.ContentLength = bytes.Length;
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                var ds = new DataSet();
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // ReadXml infers the schema from the document, so columns are typed as strings
                    // and later converted with Convert.ToInt32.
                    ds.ReadXml(reader);
                }
                return ds;
            }
            catch (Exception err)
            {
                MessageBox.Show("Ошибка запроса: " + err.Message+ "\n"+ err.InnerException?.Message);
                return null;
            }            
        }
        private void SetProgressMode(bool mode)
        {
            // BeginInvoke queues the change without waiting, so the worker thread does not block
            // on the UI. Queued updates run in the order they were posted.
            Progress.Dispatcher.BeginInvoke
            (
                new Action
                (
                    () =>
                    {
                        Progress.IsIndeterminate = mode;
                    }
                )
            );
        }
        private void SetProgressValue(double value)
        {
            Progress.Dispatcher.BeginInvoke
            (
                new Action
                (
                    () =>
                    {
                        Progress.Value = value;
                    }
                )
            );
        }
        private void SetIndicator(string text)
        {
            Indicator.Dispatcher.BeginInvoke
            (
                new Action
                (
                    () =>
                    {
                        Indicator.Text = text;
                    }
                )
            );
        }
        /// <summary>
        /// Returns true if at least one thread was still alive and was sent Abort.
        /// </summary>
        private bool AbortTasks()
        {
            bool result = false;
            // Every live thread is aborted, also one blocked in Join, I/O or a message box; there
            // the abort takes effect once the call returns.
            if (finalLoadThread.IsAlive)
            {
                finalLoadThread.Abort();
                result = true;
            }
            if (loadThread.IsAlive)
            {
                loadThread.Abort();
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Returns whether a connection object existed. Calling Close on one that is already closed
        /// is allowed.
        /// </summary>
        private bool CloseConnection()
        {
            bool result = false;
            if (connection != null)
            {
                connection.Close();
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Returns true only if the database file existed and was deleted.
        /// </summary>
        private bool DeleteBase()
        {
            bool result = false;
            if (File.Exists(MainWindow.DatabaseFullPath))
            {
                File.Delete(MainWindow.DatabaseFullPath);
                result = true;
            }
            return result;
        }

        //Обработчики событий
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // With a complete load, closing simply reports success, whichever button or window
            // action caused the close.
            if (IsLoadComplete)
            {
                DialogResult = true;
            }
            else
            {
                if (MessageBox.Show("Действительно закрыть", "База отсутствует", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // An aborted load closes its own connection in its catch block.
                    if (!AbortTasks())
                    {
                        CloseConnection();
                    }
                    DialogResult = false;
                }
                else
                {
                    // Answering No cancels the close and lets the load continue.
                    e.Cancel = true;
                }
            }
        }
        /// <summary>
        /// Runs on its own thread so Join can wait for LoadData without freezing the UI. It changes
        /// the UI through the dispatcher afterward, whether the load succeeded or failed.
        /// </summary>
        private void FinalLoadData()
        {
            loadThread.Start();
            loadThread.Join();
            Progress.Dispatcher.BeginInvoke
            (
                new Action
                (
                    () =>
                    {
                        Progress.Visibility = Visibility.Collapsed;
                    }
                )
            );
            Cancel.Dispatcher.BeginInvoke
            (
                new Action
                (
                    () =>
                    {
                        // From here the same button closes the window, and Window_Closing then
                        // checks IsLoadComplete.
                        Cancel.Content = "Закрыть";
                    }
                )
            );
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            Start.Visibility = Visibility.Collapsed;
            // Start is hidden first, so it cannot be clicked again and start the thread a second
            // time.
            finalLoadThread.Start();
        }
    }
}
