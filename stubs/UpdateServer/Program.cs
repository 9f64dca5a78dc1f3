// Replacement for the launcher's update server, over a files folder <folder>/<vtype>/<version>/<files>,
// bound to 127.0.0.1: a POST with vtype and version lists what is newer, a GET sends a file.
// Usage: UpdateServer <files folder> <port>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

string root = args[0];
string host = "http://127.0.0.1:" + args[1] + "/";
HttpListener listener = new HttpListener();
listener.Prefixes.Add(host);
listener.Start();
Console.WriteLine("Update server at " + host + " over " + Path.GetFullPath(root));
while (true)
{
    HttpListenerContext context = listener.GetContext();
    Task.Run(() =>
    {
        try
        {
            if (context.Request.HttpMethod == "POST") Answer(context);
            else Send(context);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            context.Response.StatusCode = 404;
        }
        context.Response.Close();
    });
}

string Hash(string file)
{
    using (FileStream stream = File.OpenRead(file))
    {
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}

void Answer(HttpListenerContext context)
{
    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
    var form = HttpUtility.ParseQueryString(body);
    string vtype = form["vtype"] ?? "";
    string version = form["version"];
    string folder = Path.Combine(root, vtype);
    if (!new[] { "client", "connector", "update" }.Contains(vtype) || !Directory.Exists(folder))
    {
        context.Response.StatusCode = 404;
        return;
    }
    string[] versions = Directory.GetDirectories(folder).Select(Path.GetFileName).OrderBy(decimal.Parse).ToArray();
    StringBuilder answer = new StringBuilder();
    if (versions.Length > 0 && versions[^1] == version)
    {
        answer.Append("OK, Version Match");
    }
    else
    {
        answer.Append("FAIL,\n");
        foreach (string newer in versions.Skip(Array.IndexOf(versions, version) + 1))
        {
            foreach (string file in Directory.GetFiles(Path.Combine(folder, newer)).OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(file);
                if (vtype == "client")
                    answer.Append(host + "client/" + newer + "/" + Path.GetFileNameWithoutExtension(name) + "_" + Hash(file) + Path.GetExtension(name) + ",\n");
                else
                    answer.Append(host + vtype + "/" + newer + "/" + name + "," + Hash(file) + "," + newer + "\n");
            }
        }
    }
    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
}

// A client file is asked for as <base>_<hash><ext>: it is the file <base><ext>.
void Send(HttpListenerContext context)
{
    string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
    string name = parts[2];
    if (parts[0] == "client") name = name.Substring(0, name.LastIndexOf('_')) + Path.GetExtension(name);
    string file = Path.Combine(root, parts[0], parts[1], name);
    if (!File.Exists(file))
    {
        context.Response.StatusCode = 404;
        return;
    }
    using (FileStream stream = File.OpenRead(file))
    {
        context.Response.ContentLength64 = stream.Length;
        stream.CopyTo(context.Response.OutputStream);
    }
}
