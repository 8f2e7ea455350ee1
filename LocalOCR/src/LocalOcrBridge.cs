/*
 * Turns a job-status dictionary from a local OCR worker into user-facing text and flags, and draws
 * an animated, bilingual credit line. JobPresentation.Create works in two modes: while the worker
 * runs it maps the reported phase to a heading and progress percentage, and once it exits it
 * checks that a matching terminal report arrived before summarising page counts, errors and
 * exported formats. AuthorCredit runs a timer and stopwatch that feed the static Frame schedule,
 * which alternates between two texts with a fade, and repaints only when the frame changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public sealed class JobPresentation
{
    public string Heading;
    public string Details;
    public bool Finished;
    public bool Failed;
    public bool Review;
    public bool CanRetry;
    public int Progress;
    public bool ShowProgress = true;

    /// <summary>
    /// Missing keys or a null dictionary give an empty string, and a present null value also gives
    /// an empty string through Convert.ToString.
    /// </summary>
    static string Text(Dictionary<string, object> data, string key)
    {
        return data != null && data.ContainsKey(key) ? Convert.ToString(data[key]) : "";
    }

    /// <summary>
    /// Missing keys give 0, but a value that is present and not numeric makes Convert.ToInt32
    /// throw, and the exception leaves Create.
    /// </summary>
    static int Number(Dictionary<string, object> data, string key)
    {
        return data != null && data.ContainsKey(key) ? Convert.ToInt32(data[key]) : 0;
    }

    /// <summary>
    /// Strings are skipped even though they are enumerable, so a plain string value yields an empty
    /// result. At most 20 items are listed, then an ellipsis is added as a 21st entry.
    /// </summary>
    static string Join(object value)
    {
        var values = new List<string>();
        var enumerable = value as System.Collections.IEnumerable;
        if (enumerable != null && !(value is string))
        {
            foreach (var item in enumerable)
            {
                if (values.Count == 20) { values.Add("…"); break; }
                values.Add(Convert.ToString(item));
            }
        }
        return string.Join(", ", values.ToArray());
    }

    /// <summary>
    /// exited selects the mode. While the process runs, only the heading and progress change. After
    /// exit the result is Finished with the bar hidden, and failure or success is decided from the
    /// last report.
    /// </summary>
    public static JobPresentation Create(Dictionary<string, object> data, bool exited, int exitCode)
    {
        var phase = Text(data, "phase");
        var presentation = new JobPresentation
        {
            Heading = "Подготовка локального задания...",
            Details = "",
            Progress = 0
        };
        var terminal = data != null && data.ContainsKey("terminal") &&
                       data["terminal"] is bool && (bool)data["terminal"];
        // Unknown or empty phases keep the preparation heading at 0%.
        if (!exited)
        {
            switch (phase)
            {
                case "verifying":
                    presentation.Heading = "Проверка локальных компонентов и моделей...";
                    break;
                case "loading_models":
                    presentation.Heading = "Загрузка OCR-моделей в память...";
                    break;
                case "processing":
                    var current = Number(data, "page");
                    var count = Number(data, "page_count");
                    // Out-of-range page numbers throw instead of producing a misleading
                    // percentage.
                    if (count <= 0 || current < 1 || current > count)
                        throw new FormatException();
                    presentation.Heading = "Распознаётся страница " + current + " из " + count;
                    // Counts completed pages, so page 3 of 10 gives 100*2/10 = 20 and page 1
                    // always gives 0. The cap keeps 100 reserved for the exited state.
                    presentation.Progress = Math.Min(99, 100 * (current - 1) / count);
                    break;
                case "exporting":
                    presentation.Heading = "Создание выбранных форматов...";
                    presentation.Progress = 99;
                    break;
                case "complete":
                case "incomplete":
                case "cancelled":
                case "error":
                    presentation.Heading = "Завершение задания и сохранение результатов...";
                    presentation.Progress = 99;
                    break;
            }
            return presentation;
        }

        presentation.Finished = true;
        presentation.Progress = 100;
        presentation.ShowProgress = false;
        // Success needs an explicit terminal flag and a terminal phase. A "complete" phase also
        // needs exit code 0, while the other terminal phases are accepted with any code. A null
        // data dictionary always lands in this branch, so the code below can read data without a
        // null check.
        if (!(terminal && (phase == "complete" || phase == "incomplete" ||
                           phase == "cancelled" || phase == "error") &&
              (phase != "complete" || exitCode == 0)))
        {
            presentation.Failed = true;
            presentation.Heading = "Завершено с ошибкой. Обработка больше не выполняется.";
            presentation.Details = "Не получено подтверждение завершения от обработчика. Код выхода: " + exitCode + ". Готовые страницы сохранены; проверьте результаты и продолжите задание.";
            return presentation;
        }

        // A counts value of any other type becomes null and every count reads as 0.
        var counts = data.ContainsKey("counts") ? data["counts"] as Dictionary<string, object> : null;
        // Pages needing review count as recognised in the summary and are also reported
        // separately.
        var done = Number(counts, "done") + Number(counts, "needs_review");
        var errors = Number(counts, "error");
        var review = Number(counts, "needs_review");
        var total = Number(data, "page_count");
        presentation.Failed = phase == "error" || phase == "incomplete";
        presentation.Review = review > 0 || Number(data, "numeric_review_count") > 0;
        presentation.CanRetry = errors > 0;
        // The progress bar stays visible only for a fully completed job.
        presentation.ShowProgress = phase == "complete";
        presentation.Heading = phase == "complete" ? "Завершено. Обработка больше не выполняется."
            : phase == "cancelled" ? "Отменено. Обработка больше не выполняется."
            : "Завершено с ошибками. Обработка больше не выполняется.";
        var lines = new List<string>();
        // The summary line is left out when the page count is unknown or zero.
        if (total > 0)
            lines.Add("Распознано: " + done + " из " + total + ". Ошибок страниц: " + errors + ". Требуют сверки: " + review + ".");
        // Failed pages and error codes are listed only when the error count is positive, even if
        // the lists are present.
        if (data.ContainsKey("failed_pages") && errors > 0)
            lines.Add("Страницы с ошибками: " + Join(data["failed_pages"]) + ". Нажмите «Повторить страницы с ошибками».");
        if (data.ContainsKey("page_error_codes") && errors > 0)
            lines.Add("Коды ошибок страниц: " + Join(data["page_error_codes"]) + ".");
        var exportErrors = data.ContainsKey("export_errors") ? data["export_errors"] as Dictionary<string, object> : null;
        if (exportErrors != null && exportErrors.Count > 0)
        {
            var values = new List<string>();
            foreach (var entry in exportErrors)
                values.Add(entry.Key.ToUpperInvariant() + ": " + Convert.ToString(entry.Value));
            lines.Add("Ошибки экспорта: " + String.Join(", ", values.ToArray()) + ".");
        }
        if (data.ContainsKey("available_formats"))
            lines.Add("Сохранены форматы: " + Join(data["available_formats"]) + ".");
        // An empty list or a plain string gives an empty Join result, so the line is skipped.
        if (data.ContainsKey("numeric_review") && Join(data["numeric_review"]).Length > 0)
            lines.Add("Проверка чисел: " + Join(data["numeric_review"]) + ". Подробности — в файле numeric-review.txt в папке результатов. Числа автоматически не исправлялись.");
        var code = Text(data, "code");
        if (code.Length > 0)
            lines.Add(code == "storage_quota_or_io_error" ? "Ошибка записи или лимит хранения. Освободите место или перенесите завершённые задания в архив перед продолжением." :
                      code == "worker_timeout" ? "Обработчик превысил допустимое время ожидания. Готовые страницы сохранены." :
                      "Код: " + code + ".");
        if (phase == "cancelled") lines.Add("Готовые страницы сохранены. Задание можно продолжить.");
        if (review > 0) lines.Add("Страницы с предупреждениями обработаны, но их текст и расположение элементов нужно сверить с оригиналом.");
        if (phase == "complete") lines.Add("Выбранные результаты сохранены. Проверьте распознанный текст перед использованием.");
        // Lines are joined in the order they were added, so the status summary comes first and the
        // advice comes after it.
        presentation.Details = String.Join(Environment.NewLine, lines.ToArray());

        return presentation;
    }
}

/// <summary>
/// The Pieces and Emphasis rows must have equal lengths, index for index, because OnPaint reads
/// both with the same index to choose the bold or regular font for each fragment.
/// </summary>
public sealed class AuthorCredit : Control
{
    static readonly string[][] Pieces = new[]
    {
        new[] { "© 2026 ", "С", "мирнов ", "А", "л", "е", "ксей" },
        new[] { "© 2026 ", "A", "lexey ", "S", "m", "irnov" }
    };
    static readonly bool[][] Emphasis = new[]
    {
        new[] { false, true, false, true, false, true, false },
        new[] { false, true, false, true, true, false }
    };
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint parameter, out int value, uint flags);

    readonly Timer timer = new Timer();
    readonly Stopwatch clock = new Stopwatch();
    readonly Font normal = new Font("Segoe UI", 9F, FontStyle.Regular);
    readonly Font bold = new Font("Segoe UI", 9F, FontStyle.Bold);
    bool animations = true;
    bool paused;
    /// <summary>
    /// The -1 start values differ from any real frame, so the first timer tick always repaints.
    /// </summary>
    int previousLanguage = -1;
    int previousOpacity = -1;

    public AuthorCredit()
    {
        // Double buffering with full user painting keeps the colour fades from flickering on each
        // 40 ms repaint.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = normal;
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        // The accessible name is fixed and holds both variants, so screen readers do not depend on
        // the current animation frame.
        AccessibleName = "© 2026 Смирнов Алексей / © 2026 Alexey Smirnov";
        timer.Interval = 40;
        timer.Tick += delegate { RefreshFrame(); };
    }

    /// <summary>
    /// One cycle lasts 6200 ms: full opacity until 5000, a fade out until 5600, then the other
    /// language fades in until 6200. For example, 5300 ms gives opacity round(127.5) = 128 for
    /// language 0, and 5900 ms gives 128 for language 1. At 6200 the next cycle starts with
    /// language 1 at 255, so the switch is seamless.
    /// </summary>
    public static void Frame(long milliseconds, out int language, out int opacity)
    {
        milliseconds = Math.Max(0, milliseconds);
        var pair = milliseconds / 6200;
        var phase = (int)(milliseconds % 6200);
        language = (int)(pair % 2);
        opacity = 255;
        if (phase >= 5000 && phase < 5600)
            opacity = (int)Math.Round(255 * (5600 - phase) / 600.0);
        else if (phase >= 5600)
        {
            language = 1 - language;
            opacity = (int)Math.Round(255 * (phase - 5600) / 600.0);
        }
    }

    public void PauseAnimation(bool value)
    {
        paused = value;
        UpdateAnimation();
    }

    void UpdateAnimation()
    {
        int enabled;
        // If the system query fails, animations stay on. If it succeeds with zero, or high
        // contrast is active, they are turned off and OnPaint shows the first frame.
        animations = !SystemInformation.HighContrast &&
            (!SystemParametersInfo(0x1042, 0, out enabled, 0) || enabled != 0);
        var run = IsHandleCreated && Visible && !paused && animations;
        if (run)
        {
            // Stopwatch.Start resumes without resetting, so a paused or hidden credit continues
            // from the same point in the cycle.
            clock.Start();
            timer.Start();
        }
        else
        {
            clock.Stop();
            timer.Stop();
        }
        Invalidate();
    }

    void RefreshFrame()
    {
        int language;
        int opacity;
        Frame(clock.ElapsedMilliseconds, out language, out opacity);
        // During the 5000 ms hold nothing changes, so ticks cause no repaint.
        if (language != previousLanguage || opacity != previousOpacity)
        {
            previousLanguage = language;
            previousOpacity = opacity;
            Invalidate();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateAnimation();
    }

    /// <summary>
    /// The timer stops before the handle goes away so no tick tries to invalidate a destroyed
    /// window.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        timer.Stop();
        clock.Stop();
        base.OnHandleDestroyed(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateAnimation();
    }

    /// <summary>
    /// A theme or high-contrast change can switch animations on or off, so the setting is read
    /// again here.
    /// </summary>
    protected override void OnSystemColorsChanged(EventArgs e)
    {
        base.OnSystemColorsChanged(e);
        UpdateAnimation();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int language;
        int opacity;
        // When animations are off the elapsed time is treated as 0, which always gives the first
        // language at full opacity. When only paused, the stopped clock freezes the current frame.
        Frame(animations ? clock.ElapsedMilliseconds : 0, out language, out opacity);
        var target = SystemInformation.HighContrast ? SystemColors.ControlText : SystemColors.GrayText;
        // Blends linearly from the background to the text colour: opacity 0 gives the background
        // colour, making the text invisible, and 255 gives the full text colour.
        var color = Color.FromArgb(
            BackColor.R + (target.R - BackColor.R) * opacity / 255,
            BackColor.G + (target.G - BackColor.G) * opacity / 255,
            BackColor.B + (target.B - BackColor.B) * opacity / 255);
        e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
        {
            // Trailing spaces must be measured or fragments ending in a space would overlap the
            // next fragment.
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            float width = 0;
            var widths = new float[Pieces[language].Length];
            for (var i = 0; i < widths.Length; i++)
            {
                widths[i] = e.Graphics.MeasureString(Pieces[language][i], Emphasis[language][i] ? bold : normal,
                    PointF.Empty, format).Width;
                width += widths[i];
            }
            // The summed fragment widths centre the line, and the offsets are clamped at 0 so text
            // overflowing a narrow control starts at the left edge.
            var left = Math.Max(0, (ClientSize.Width - width) / 2f);
            var top = Math.Max(0, (ClientSize.Height - normal.GetHeight(e.Graphics)) / 2f);
            using (Brush brush = new SolidBrush(color))
            {
                for (var i = 0; i < widths.Length; i++)
                {
                    e.Graphics.DrawString(Pieces[language][i], Emphasis[language][i] ? bold : normal,
                        brush, left, top, format);
                    // Each fragment is placed at the previous one's measured width, so bold and
                    // regular pieces join into one continuous line.
                    left += widths[i];
                }
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The stopwatch holds no unmanaged resources and needs no disposal. The timer and both
            // fonts are owned by this control.
            timer.Dispose();
            normal.Dispose();
            bold.Dispose();
        }
        base.Dispose(disposing);
    }
}
