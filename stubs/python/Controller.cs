/*
 * Stand-in for the OCR controller that LocalOCR starts as
 *   ROOT\.local\runtime\python.exe -I -B -m localocr.controller --output OUT --formats LIST
 *       --session-file FILE (--dpi 200|300 --mode ocr|auto DOCUMENT | --resume JOBDIR) [--retry-errors]
 * with ROOT as the working directory. The real controller (a Python runtime, the localocr package
 * and its models) is not part of these sources. This program speaks the same protocol and
 * recognises nothing: it keeps a job in ROOT\.local\jobs\<16 hex digits> (a copy of the document and
 * result.json), replaces FILE whole at each step (verifying, processing page by page, exporting,
 * then a terminal state) and stops after the current page when FILE.cancel appears. It writes TXT
 * and Markdown results that hold only the document's name and page count; PDF and DOCX are
 * reported in export_errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class Controller {
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private static readonly UTF8Encoding utf8 = new UTF8Encoding(false);
    private static string session;

    public static int Main(string[] args) {
        try {
            if (args.Length < 4 || args[0] != "-I" || args[1] != "-B" || args[2] != "-m" || args[3] != "localocr.controller")
                throw new ArgumentException("expected -I -B -m localocr.controller");
            Dictionary<string, string> options = new Dictionary<string, string>();
            string document = null;
            for (int i = 4; i < args.Length; i++) {
                if (args[i] == "--retry-errors") options[args[i]] = "";
                else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length) options[args[i]] = args[++i];
                else if (document == null && !args[i].StartsWith("--", StringComparison.Ordinal)) document = args[i];
                else throw new ArgumentException("unexpected argument " + args[i]);
            }
            foreach (string required in new[] { "--output", "--formats", "--session-file" })
                if (!options.ContainsKey(required)) throw new ArgumentException("missing " + required);
            if ((document == null) == !options.ContainsKey("--resume")) throw new ArgumentException("give either DOCUMENT or --resume JOBDIR");
            session = options["--session-file"];
            Run(document, options);
            return 0;
        } catch (Exception failure) {
            Console.Error.WriteLine("localocr.controller stand-in: " + failure.Message);
            return failure is ArgumentException ? 2 : 1;
        }
    }

    private static void Run(string document, Dictionary<string, string> options) {
        string jobPath;
        Dictionary<string, object> job;
        if (document != null) {
            // A new job: a copy of the document and result.json, which «Продолжить» opens.
            string id = Guid.NewGuid().ToString("N").Substring(0, 16);
            jobPath = Path.Combine(Environment.CurrentDirectory, ".local", "jobs", id);
            Directory.CreateDirectory(jobPath);
            string copy = "document" + Path.GetExtension(document).ToLowerInvariant();
            File.Copy(document, Path.Combine(jobPath, copy));
            job = new Dictionary<string, object> {
                { "document", copy }, { "name", Path.GetFileName(document) }, { "page_count", 0 }, { "pages_done", 0 },
                { "export_folder", "exports-" + Guid.NewGuid().ToString("N").Substring(0, 8) }
            };
        } else {
            jobPath = Path.GetFullPath(options["--resume"]);
            job = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(jobPath, "result.json"), Encoding.UTF8));
        }
        string jobId = Path.GetFileName(jobPath);
        string output = Path.Combine(Path.GetFullPath(options["--output"]), jobId + "-" + (string)job["export_folder"]);
        Write(new Dictionary<string, object> { { "phase", "verifying" }, { "job", jobPath } });
        int count = PageCount(Path.Combine(jobPath, (string)job["document"]));
        job["page_count"] = count;
        Save(jobPath, job);
        for (int page = (int)job["pages_done"] + 1; page <= count; page++) {
            Write(new Dictionary<string, object> { { "phase", "processing" }, { "job", jobPath }, { "page", page }, { "page_count", count } });
            Thread.Sleep(500);
            job["pages_done"] = page;
            Save(jobPath, job);
            if (File.Exists(session + ".cancel")) {
                Finish("cancelled", jobPath, output, job, new List<string>(), new Dictionary<string, object>());
                return;
            }
        }
        Write(new Dictionary<string, object> { { "phase", "exporting" }, { "job", jobPath } });
        Directory.CreateDirectory(output);
        List<string> written = new List<string>();
        Dictionary<string, object> errors = new Dictionary<string, object>();
        string name = (string)job["name"];
        foreach (string format in options["--formats"].Split(',')) {
            if (format == "txt") File.WriteAllText(Path.Combine(output, "result.txt"), "Документ: " + name + "\r\nСтраниц: " + count + "\r\nТекст не распознан: результат создан заменой обработчика без модуля распознавания.\r\n", utf8);
            else if (format == "md") File.WriteAllText(Path.Combine(output, "result.md"), "# " + name + "\n\nСтраниц: " + count + "\n\nТекст не распознан: результат создан заменой обработчика без модуля распознавания.\n", utf8);
            else { errors[format] = "формат недоступен без модуля распознавания"; continue; }
            written.Add(format);
        }
        Finish("complete", jobPath, output, job, written, errors);
    }

    /// <summary>PNG, JPEG and other images are one page; a PDF has as many pages as it has page objects.</summary>
    private static int PageCount(string document) {
        if (!document.EndsWith(".pdf", StringComparison.Ordinal)) return 1;
        string text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(document));
        return Math.Max(1, Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])").Count);
    }

    private static void Finish(string phase, string jobPath, string output, Dictionary<string, object> job, List<string> formats, Dictionary<string, object> errors) {
        Dictionary<string, object> state = new Dictionary<string, object> {
            { "terminal", true }, { "phase", phase }, { "job", jobPath }, { "output", output }, { "page_count", job["page_count"] },
            { "counts", new Dictionary<string, object> { { "done", job["pages_done"] }, { "needs_review", 0 }, { "error", 0 } } },
            { "available_formats", formats }
        };
        if (errors.Count > 0) state["export_errors"] = errors;
        Write(state);
    }

    private static void Save(string jobPath, Dictionary<string, object> job) {
        Replace(Path.Combine(jobPath, "result.json"), json.Serialize(job));
    }

    private static void Write(Dictionary<string, object> state) {
        Replace(session, json.Serialize(state));
    }

    /// <summary>Writes beside the target and then swaps it in, so a reader never sees half a file.</summary>
    private static void Replace(string path, string text) {
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, text, utf8);
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }
}
