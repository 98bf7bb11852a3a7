// Stand-in for the verse archive server that LoadBaseWindow downloads bible.db3 from. It listens
// on http://localhost:PORT/ (PORT from the first argument, 8080 when none) and answers
// POST /core.php with download=1&language=N: N=0 the languagetitles rows, N>0 the verses of
// translation N, selected out of archive.xml beside it and written with DataSet.WriteXml.
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Web;

var port = args.Length > 0 ? args[0] : "8080";
var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:" + port + "/");
listener.Start();
Console.WriteLine("Verse archive stand-in: http://localhost:" + port + "/core.php");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
    var response = context.Response;
    if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/core.php" || form["download"] != "1"
        || !int.TryParse(form["language"], out var language))
    {
        response.StatusCode = 400;
    }
    else
    {
        var answer = Select(language);
        if (answer == null)
        {
            response.StatusCode = 404;
        }
        else
        {
            response.ContentType = "text/xml; charset=utf-8";
            // The inline schema keeps every column in the answer, even one that no row fills.
            answer.WriteXml(response.OutputStream, XmlWriteMode.WriteSchema);
        }
    }
    Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " " + form + ": " + response.StatusCode);
    response.Close();
}

// Language 0 gives the translation list; any other the rows of that translation, without the
// source column. Null when there is no such translation.
static DataSet Select(int language)
{
    var archive = new DataSet();
    archive.ReadXml(Path.Combine(AppContext.BaseDirectory, "archive.xml"));
    var table = archive.Tables[language == 0 ? "languagetitles" : "verses"];
    var answer = table.Clone();
    foreach (var row in table.Select(language == 0 ? "" : "source = '" + language + "'"))
    {
        answer.ImportRow(row);
    }
    if (answer.Rows.Count == 0)
    {
        return null;
    }
    if (language != 0)
    {
        answer.Columns.Remove("source");
    }
    var data = new DataSet();
    data.Tables.Add(answer);
    return data;
}
