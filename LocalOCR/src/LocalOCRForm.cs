/*
 * Runs a local OCR job in a child Python process and shows its progress in a Windows Forms window.
 * The user picks a document, an output folder and formats; StartJob checks the paths and starts
 * the bundled runtime's python.exe with quoted arguments and the path of a fresh JSON session
 * file. A 200 ms timer calls Tick, which reads that session file, checks the job and export
 * folders it reports, and passes the state to JobPresentation for the heading, progress and
 * details. Cancelling writes a marker file next to the session file instead of killing the
 * process. StartJob must set session and expectedOutput before Tick can accept an export path;
 * Tick's finally block releases the process and unlocks the buttons once it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class LocalOCRForm : Form {
    private readonly string root;
    private readonly TextBox input = new TextBox(), output = new TextBox(), details = new TextBox();
    private readonly ComboBox dpi = new ComboBox(), mode = new ComboBox();
    private readonly Button choose = new Button(), folder = new Button(), start = new Button();
    private readonly Button resume = new Button(), cancel = new Button(), open = new Button(), retry = new Button();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Label status = new Label();
    private readonly CheckBox[] formats = new CheckBox[4];
    private readonly Timer timer = new Timer();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Non-null only while a started process has not yet been seen to exit by Tick; the timer does
    /// nothing while it is null.
    /// </summary>
    private Process process;
    /// <summary>
    /// session is the JSON status file named for the current run, job and result hold the job and
    /// export folders taken from it after checking, and expectedOutput is the normalized output
    /// folder that result must sit directly inside.
    /// </summary>
    private string session, job, result, expectedOutput;
    /// <summary>
    /// Keeps the cancelling message in place of the presentation heading until the process exits.
    /// </summary>
    private bool cancelPending;
    public LocalOCRForm(string rootPath) {
        root = rootPath;
        Text = "CyleZaOCR " + typeof(LocalOCRForm).Assembly.GetName().Version.ToString(3) + " — локальное распознавание";
        // MinimumSize takes the form's size after ClientSize is set, so the window cannot shrink
        // below its initial layout.
        ClientSize = new Size(780, 608); MinimumSize = Size; Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Font;
        StartPosition = FormStartPosition.CenterScreen;
        AddLabel("Документ PDF, PNG, JPEG или многостраничный TIFF", 20, 16, 740);
        Place(input, 20, 46, 570, 28); Button(choose, "Выбрать файл", 605, 44, 155); choose.Click += SelectInput;
        AddLabel("Папка результатов", 20, 88, 700);
        // The default output folder is results\local under root; StartJob normalizes whatever is
        // here with LocalPath before use.
        Place(output, 20, 115, 570, 28); output.Text = Path.Combine(root, "results", "local");
        Button(folder, "Выбрать папку", 605, 113, 155); folder.Click += delegate {
            using (FolderBrowserDialog d = new FolderBrowserDialog()) if (d.ShowDialog(this) == DialogResult.OK) output.Text = d.SelectedPath;
        };
        AddLabel("Форматы", 20, 159, 90);
        string[] names = { "PDF: скан и текст", "DOCX", "TXT", "Markdown" };
        int[] xs = { 110, 295, 405, 500 };
        // The checkbox order must match the ids array in StartJob (pdf, docx, txt, md), because
        // formats are picked by index.
        for (int i = 0; i < 4; i++) {
            formats[i] = new CheckBox(); formats[i].Text = names[i]; formats[i].Checked = true;
            Place(formats[i], xs[i], 155, i == 0 ? 175 : 115, 30); formats[i].AutoSize = true;
        }
        AddLabel("Разрешение PDF", 20, 200, 145); Place(dpi, 170, 195, 120, 30);
        dpi.DropDownStyle = ComboBoxStyle.DropDownList; dpi.Items.AddRange(new object[] { "200 DPI", "300 DPI" }); dpi.SelectedIndex = 0;
        Place(mode, 310, 195, 450, 30); mode.DropDownStyle = ComboBoxStyle.DropDownList;
        mode.Items.AddRange(new object[] { "Всегда распознавать", "Авто: использовать готовый текст при наличии" }); mode.SelectedIndex = 0;
        Button(start, "Распознать", 20, 244, 150); Button(resume, "Продолжить", 185, 244, 150);
        Button(cancel, "Отмена", 350, 244, 110); Button(open, "Открыть результаты", 475, 244, 285);
        cancel.Enabled = false; open.Enabled = false;
        start.Click += delegate { StartJob(null, false); };
        // Resuming picks a saved result.json under .local\jobs and passes its folder, which
        // StartJob then checks with ValidJob.
        resume.Click += delegate {
            using (OpenFileDialog d = new OpenFileDialog()) {
                d.InitialDirectory = Path.Combine(root, ".local", "jobs"); d.Filter = "Сохранённое задание|result.json";
                if (d.ShowDialog(this) == DialogResult.OK) StartJob(Path.GetDirectoryName(d.FileName), false);
            }
        };
        cancel.Click += delegate { CancelJob(); };
        // The folder is passed through Quote so a path with spaces reaches explorer.exe as one
        // argument.
        open.Click += delegate { if (result != null && Directory.Exists(result)) Process.Start("explorer.exe", Quote(result)); };
        Place(progress, 20, 298, 740, 22); Place(status, 20, 333, 740, 54);
        status.Text = "Выберите документ. Обработка работает на этом компьютере, без Mattermost.";
        status.Font = new Font(Font, FontStyle.Bold);
        details.Multiline = true; details.ReadOnly = true; details.ScrollBars = ScrollBars.Vertical;
        details.BackColor = SystemColors.Window; details.AccessibleName = "Подробности задания"; Place(details, 20, 392, 740, 112);
        Button(retry, "Повторить страницы с ошибками", 20, 520, 330); retry.Enabled = false;
        // job is set only by Tick after ValidJob accepts it, so retry reuses a checked job folder.
        retry.Click += delegate { if (job != null) StartJob(job, true); };
        Button btnNews = new Button(); Button(btnNews, "Что нового", 545, 520, 215); btnNews.Click += delegate { ShowChanges(); };
        AuthorCredit credit = new AuthorCredit(); Place(credit, 20, 568, 740, 27);
        // PauseAnimation gets true while the window is minimized and false after any other resize.
        Resize += delegate { credit.PauseAnimation(WindowState == FormWindowState.Minimized); };
        // These limits match Read, which refuses session files over 65536 bytes before
        // deserializing.
        json.MaxJsonLength = 65536; json.RecursionLimit = 16;
        // The timer starts with the form and keeps ticking when idle; Tick returns at once while
        // process is null.
        timer.Interval = 200; timer.Tick += Tick; timer.Start();
        // On close a running job only gets the cancel marker; the form does not wait for the
        // process to exit.
        FormClosing += delegate { if (process != null && !process.HasExited) CancelJob(); };
    }
    /// <summary>
    /// Absolute layout: every control is sized and added to the form in one step.
    /// </summary>
    private void Place(Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); Controls.Add(c); }
    private void AddLabel(string text, int x, int y, int w) { Label l = new Label(); l.Text = text; Place(l, x, y, w, 25); }
    /// <summary>
    /// A helper named like the type that gives each button its text and a fixed height of 34.
    /// </summary>
    private void Button(Button b, string text, int x, int y, int w) { b.Text = text; Place(b, x, y, w, 34); }
    /// <summary>
    /// Shows a modal change history: a version list on the left and the matching notes on the
    /// right.
    /// </summary>
    private void ShowChanges() {
        // titles and notes are parallel arrays; the list index picks the note, so both must keep
        // the same length and order.
        string[] titles = {
            "0.2.8 — текущая", "0.2.7", "0.2.6", "0.2.5", "0.2.4",
            "0.2.3", "0.2.2", "0.2.1", "0.2.0"
        };
        string[] notes = {
            "Версия 0.2.8\r\n\r\n• Добавлена проверка чисел в таблицах: итоги, количество × цена и порядковые номера.\r\n\r\n• Возможные расхождения видны в окне программы; рядом с результатами сохраняется отдельный отчёт.\r\n\r\n• Неоднозначные связи помечаются как непроверенные. Числа автоматически не исправляются; совпадение арифметики не гарантирует правильность распознавания.",
            "Версия 0.2.7\r\n\r\n• Для установки больше не нужен отдельный пакет Visual C++: необходимые компоненты уже входят в программу. Установка и распознавание работают без интернета и прав администратора.",
            "Версия 0.2.6\r\n\r\n• В окне «Что нового» доступна история изменений: выберите нужную версию слева, чтобы узнать о новых возможностях и исправлениях.",
            "Версия 0.2.5\r\n\r\n• После завершения сразу видно, всё ли получилось. При ошибке указаны проблемные страницы. Их можно повторить отдельно.\r\n\r\n• Исправлен сбой, из-за которого некоторые страницы не попадали в результат.\r\n\r\n• Улучшено оформление Word: абзацы, таблицы, колонки и переносы страниц.\r\n\r\n• При выборе PDF сохраняются два файла: скан с поиском и отдельный текстовый PDF без изображения скана.\r\n\r\n• Номер версии виден в заголовке окна. История изменений доступна по кнопке «Что нового».\r\n\r\nРезультат всё равно нужно сверять с оригиналом. Оформление текстового PDF может отличаться от скана; печати и подписи в него не переносятся.",
            "Версия 0.2.4\r\n\r\n• Улучшена установка и работа без прав администратора.\r\n\r\n• Если выбран слишком длинный путь, программа объяснит проблему до начала установки.\r\n\r\n• Исправлены сбои сохранения при кратковременной занятости файла другой программой.",
            "Версия 0.2.3\r\n\r\n• Установщик проверяет, хватает ли на компьютере необходимых компонентов Windows.\r\n\r\n• Если нужен дополнительный компонент Microsoft, появится понятное сообщение и адрес официальной страницы.",
            "Версия 0.2.2\r\n\r\n• Добавлены ограничения места для временных заданий. Перед сохранением проверяется свободное место.\r\n\r\n• При нехватке места программа останавливает задание с ошибкой и сохраняет уже готовые страницы.",
            "Версия 0.2.1\r\n\r\n• Усилена защита обработки документов и сохранённых заданий.\r\n\r\n• Улучшены сообщения о сбоях, отмена и продолжение обработки.\r\n\r\n• Неполный результат явно отмечается и не считается успешным.",
            "Версия 0.2.0\r\n\r\n• Появился установщик для Windows и отдельное окно программы.\r\n\r\n• PDF, PNG, JPEG и многостраничный TIFF можно распознать в Word, PDF с поиском, обычный текст и Markdown.\r\n\r\n• Обработка работает на компьютере без отправки документов в облако. Можно отменить задание и продолжить позже."
        };
        using (Form f = new Form()) {
            TableLayoutPanel grid = new TableLayoutPanel();
            ListBox list = new ListBox();
            TextBox body = new TextBox();
            Button close = new Button();
            f.Text = "CyleZaOCR — что нового"; f.Font = Font; f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(700, 470); f.MinimumSize = new Size(620, 420);
            f.ShowInTaskbar = false; f.MinimizeBox = false;
            grid.Dock = DockStyle.Fill; grid.Padding = new Padding(12);
            grid.ColumnCount = 2; grid.RowCount = 2;
            // The list column is fixed at 150 pixels and the notes column takes the rest; the
            // bottom row holds only the close button.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            list.Dock = DockStyle.Fill;
            list.AccessibleName = "Версии программы";
            list.Items.AddRange(titles);
            list.IntegralHeight = false;
            body.Multiline = true;
            body.ReadOnly = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.BackColor = SystemColors.Window;
            body.Dock = DockStyle.Fill;
            body.AccessibleName = "Изменения выбранной версии";
            close.Text = "Закрыть";
            // With CancelButton set to this button below, Escape also closes the dialog.
            close.DialogResult = DialogResult.Cancel;
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.Size = new Size(120, 32);
            list.SelectedIndexChanged += delegate {
                body.Text = notes[list.SelectedIndex];
                // Clearing the selection and scrolling to the caret shows each note from its top
                // instead of keeping the previous scroll position.
                body.SelectionStart = 0; body.SelectionLength = 0; body.ScrollToCaret();
            };
            grid.Controls.Add(list, 0, 0);
            grid.Controls.Add(body, 1, 0);
            grid.Controls.Add(close, 1, 1);
            f.Controls.Add(grid);
            f.CancelButton = close;
            // Setting the index before ShowDialog raises SelectedIndexChanged, so the first note
            // is already filled in when the dialog opens.
            list.SelectedIndex = 0;
            f.ShowDialog(this);
        }
    }
    private void SelectInput(object sender, EventArgs e) {
        using (OpenFileDialog d = new OpenFileDialog()) {
            d.InitialDirectory = root; d.Filter = "Документы|*.pdf;*.png;*.jpg;*.jpeg;*.tif;*.tiff";
            if (d.ShowDialog(this) == DialogResult.OK) input.Text = d.FileName;
        }
    }
    /// <summary>
    /// Wraps one value in double quotes following the Windows command-line rules: backslashes
    /// before a quote are doubled plus one, and trailing backslashes are doubled before the closing
    /// quote. Example: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". Backslashes elsewhere
    /// are copied unchanged.
    /// </summary>
    private static string Quote(string value) {
        StringBuilder b = new StringBuilder("\""); int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') slashes++;
            else if (c == '"') { b.Append('\\', 2 * slashes + 1); b.Append(c); slashes = 0; }
            else { b.Append('\\', slashes); b.Append(c); slashes = 0; }
        }
        b.Append('\\', 2 * slashes); b.Append('"'); return b.ToString();
    }
    /// <summary>
    /// Accepts only a drive-letter path on a fixed disk and returns it with trailing backslashes
    /// removed, except for a drive root, so later directory comparisons match. UNC paths,
    /// forward-slash network paths and embedded NULs are rejected before GetFullPath runs.
    /// </summary>
    private static string LocalPath(string value) {
        if (string.IsNullOrEmpty(value) || value.StartsWith("\\\\") || value.StartsWith("//")
            || value.IndexOf('\0') >= 0) throw new IOException("Нужен локальный путь.");
        string full = Path.GetFullPath(value);
        // full[1] must be the drive colon; any later colon, as in a stream name after a file name,
        // is refused.
        if (full.Length < 3 || full[1] != ':' || full.Substring(2).Contains(":"))
            throw new IOException("Нужен обычный локальный путь.");
        if (new DriveInfo(Path.GetPathRoot(full)).DriveType != DriveType.Fixed)
            throw new IOException("Нужен локальный фиксированный диск.");
        // A drive root such as C:\ keeps its backslash: C: alone would name the drive's current
        // folder, and Path.GetDirectoryName gives C:\ as the parent that ValidOutput compares.
        return full.Length == 3 ? full : full.TrimEnd('\\');
    }
    /// <summary>
    /// Returns null for an empty value; otherwise the folder must sit directly in root\.local\jobs
    /// and be named with exactly 16 lowercase hex digits, since the regex is case-sensitive while
    /// the folder match ignores case.
    /// </summary>
    private string ValidJob(string value) {
        if (string.IsNullOrEmpty(value)) return null;
        string path = LocalPath(value);
        if (!string.Equals(Path.GetDirectoryName(path), Path.Combine(root, @".local\jobs"), StringComparison.OrdinalIgnoreCase)
            || !Regex.IsMatch(Path.GetFileName(path), "^[a-f0-9]{16}$")) throw new IOException("Некорректный путь задания.");
        return path;
    }
    /// <summary>
    /// Checks an export folder reported by the controller: its parent must equal expectedOutput
    /// from the last StartJob, and its name must look like 16 hex digits, -exports-, then 8 hex
    /// digits, e.g. 0123456789abcdef-exports-89abcdef. An empty value gives null.
    /// </summary>
    private string ValidOutput(string value) {
        if (string.IsNullOrEmpty(value)) return null;
        string path = LocalPath(value);
        if (!string.Equals(Path.GetDirectoryName(path), expectedOutput, StringComparison.OrdinalIgnoreCase)
            || !Regex.IsMatch(Path.GetFileName(path), "^[a-f0-9]{16}-exports-[a-f0-9]{8}$")) throw new IOException("Некорректный путь результатов.");
        return path;
    }
    /// <summary>
    /// Collects the chosen formats, normalizes the output and input paths, builds the controller's
    /// arguments and starts the process; any exception, including path checks that throw, ends in
    /// the catch with only the exception type name shown.
    /// </summary>
    private void StartJob(string saved, bool retryErrors = false) {
        try {
            List<string> selected = new List<string>();
            string[] ids = { "pdf", "docx", "txt", "md" };
            for (int i = 0; i < 4; i++) if (formats[i].Checked) selected.Add(ids[i]);
            if (selected.Count == 0) { status.Text = "Выберите хотя бы один формат."; return; }
            expectedOutput = LocalPath(output.Text);
            // A new job writes the normalized input path back into the text box; a resumed job
            // skips the input and checks the saved folder instead.
            if (saved == null) { input.Text = LocalPath(input.Text); if (!File.Exists(input.Text)) { status.Text = "Сначала выберите документ."; return; } }
            else saved = ValidJob(saved);
            string uiDir = Path.Combine(root, ".local", "ui");
            Directory.CreateDirectory(uiDir);
            // A new GUID in N format (32 hex digits) names the session file, so every run reads
            // its own status and a stale file from an earlier run is never picked up.
            session = Path.Combine(uiDir, Guid.NewGuid().ToString("N") + ".json");
            // Cleared before launch so Tick cannot show or retry a previous run's job or results.
            job = null; result = null; cancelPending = false;
            List<string> arguments = new List<string> {
                "-I", "-B", "-m", "localocr.controller", "--output", expectedOutput,
                "--formats", string.Join(",", selected.ToArray()), "--session-file", session
            };
            // A new job passes DPI (index 0 gives 200, otherwise 300), mode (index 0 gives ocr,
            // otherwise auto) and the input file; a resumed job passes only --resume with its
            // folder, so these settings are not sent.
            if (saved == null) arguments.AddRange(new string[] {
                "--dpi", dpi.SelectedIndex == 0 ? "200" : "300", "--mode", mode.SelectedIndex == 0 ? "ocr" : "auto", input.Text
            });
            else arguments.AddRange(new string[] { "--resume", saved });
            if (retryErrors) arguments.Add("--retry-errors");
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, @".local\runtime\python.exe"));
            // Each argument goes through Quote before joining with spaces, so paths with spaces or
            // trailing backslashes arrive intact.
            info.Arguments = string.Join(" ", arguments.ConvertAll(Quote).ToArray());
            info.WorkingDirectory = root; info.UseShellExecute = false; info.CreateNoWindow = true;
            process = Process.Start(info);
            SetBusy(true); retry.Enabled = false; progress.Visible = true; progress.Value = 0;
            details.Clear(); status.ForeColor = SystemColors.ControlText; status.Text = "Подготовка локального задания...";
        } catch (Exception ex) {
            status.Text = "Запуск завершился с ошибкой: " + ex.GetType().Name;
            // A failed launch fills the bar and unlocks the buttons so the user can try again.
            status.ForeColor = Color.Firebrick; progress.Value = 100; SetBusy(false);
        }
    }
    private void SetBusy(bool busy) {
        start.Enabled = !busy; resume.Enabled = !busy; choose.Enabled = !busy; folder.Enabled = !busy;
        // Open results is enabled only when idle and the checked export folder exists on disk.
        cancel.Enabled = busy; open.Enabled = !busy && result != null && Directory.Exists(result);
    }
    private void CancelJob() {
        cancelPending = true;
        // Signals the controller through a marker file named after the session file; the process
        // is not killed here, and Tick notices its exit. With no session yet, only the flag and
        // status change.
        if (session != null) File.WriteAllText(session + ".cancel", "cancel");
        status.Text = "Отмена. Готовые страницы сохраняются...";
    }
    /// <summary>
    /// Returns null for a missing file or one over 65536 bytes; malformed JSON throws, which Tick's
    /// catch handles.
    /// </summary>
    private Dictionary<string, object> Read(string path) {
        FileInfo info = new FileInfo(path);
        if (!info.Exists || info.Length > 65536) return null;
        return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
    }
    /// <summary>
    /// A missing key gives an empty string, as does a null value through Convert.ToString, so
    /// ValidJob and ValidOutput then return null.
    /// </summary>
    private static string TextValue(Dictionary<string, object> d, string key) {
        return d.ContainsKey(key) ? Convert.ToString(d[key]) : "";
    }
    /// <summary>
    /// Every 200 ms while a process exists: read the session, accept job and output only after
    /// ValidJob and ValidOutput pass, and let JobPresentation turn the state and exit code into
    /// what the window shows.
    /// </summary>
    private void Tick(object sender, EventArgs e) {
        if (process == null) return;
        try {
            Dictionary<string, object> d = session == null ? null : Read(session);
            // job is replaced on every read, so a session without a job key clears it; result
            // changes only when an output key is present.
            if (d != null) { job = ValidJob(TextValue(d, "job")); if (d.ContainsKey("output")) result = ValidOutput(TextValue(d, "output")); }
            bool exited = process.HasExited;
            // The exit code is read only after exit; a running process passes 0.
            JobPresentation presentation = JobPresentation.Create(d, exited, exited ? process.ExitCode : 0);
            status.Text = cancelPending && !exited ? "Отмена. Готовые страницы сохраняются..." : presentation.Heading;
            // Math.Max keeps the bar from moving backwards if a later read reports less progress,
            // e.g. 60 then 55 stays at 60.
            progress.Value = Math.Max(progress.Value, presentation.Progress);
            progress.Visible = presentation.ShowProgress;
            status.ForeColor = presentation.Failed ? Color.Firebrick : presentation.Finished ? Color.DarkGreen : SystemColors.ControlText;
            details.Text = presentation.Details;
            // Retry needs a finished job that the presentation marks as retryable and a checked
            // job folder.
            retry.Enabled = presentation.Finished && presentation.CanRetry && job != null;
        } catch (Exception) {
            bool exited = process.HasExited;
            status.Text = exited ? "Завершено с ошибкой. Обработка больше не выполняется." : "Не удалось прочитать состояние задания. Обработчик ещё работает; можно отменить задание.";
            status.ForeColor = Color.Firebrick;
            if (exited) { progress.Value = 100; progress.Visible = false; }
            details.Text = "Состояние задания недоступно. Готовые страницы и исходный документ сохранены; проверьте результаты перед использованием.";
        } finally {
            // Once the process has exited it is disposed and cleared, which stops further ticks
            // from doing work and unlocks the controls.
            if (process != null && process.HasExited) { process.Dispose(); process = null; SetBusy(false); }
        }
    }
    [STAThread]
    public static void Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // root is two folders above the executable's folder, e.g. C:\App\bin\x\ gives C:\App; the
        // jobs, ui, runtime and results paths are built from it.
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..")); LocalOCRForm f = new LocalOCRForm(root);
        // A single existing file argument fills the input box; it is checked with LocalPath only
        // when a job starts.
        if (args.Length == 1 && File.Exists(args[0])) f.input.Text = Path.GetFullPath(args[0]);
        Application.Run(f);
    }
}
