// Stand-in for the two JavaScript minifier services that Start.MinifyJs posts to, which can't be reached here:
// closure-compiler's POST /compile (field js_code) and javascript-minifier's POST /raw (field input).
// An HTTP server on 127.0.0.1, port from its argument, that minifies for real with NUglify and answers
// a text starting with "// Error" when the script can't be parsed.
using NUglify;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

class MinifierService
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        Console.WriteLine($"Minifier stand-in listening on http://127.0.0.1:{args[0]}/");
        while (true)
        {
            var context = listener.GetContext();
            var form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string path = context.Request.Url.AbsolutePath;
            string js = context.Request.HttpMethod != "POST" ? null : path == "/compile" ? form["js_code"] : path == "/raw" ? form["input"] : null;

            string answer = "Not found";
            if (js == null) context.Response.StatusCode = 404;
            else
            {
                var result = Uglify.Js(js);
                answer = result.HasErrors ? "// Error: " + string.Join("; ", result.Errors) : result.Code;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
