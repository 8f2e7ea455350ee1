/*
 * Checks how JobPresentation.Create turns a parsed session state, a finished flag and an exit code
 * into a heading, progress, flags and detail lines. While not finished, each phase maps to its own
 * heading and progress, and a processing page outside 1..page_count is a FormatException. Once
 * finished, a state not confirmed as terminal is shown as a generic failure with the exit code.
 * Confirmed states list counts, formats, review notes, failed pages and mapped or raw codes.
 * AuthorCredit.Frame is checked at sample times for its language index and fade opacity.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

public class JobPresentationTests
{
    // The form reads the session file with JavaScriptSerializer, so the tests build states the same way.
    static Dictionary<string, object> State(string json)
    {
        // Every single quote becomes a double quote, so test values cannot contain an apostrophe.
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json.Replace('\'', '"'));
    }

    /// <summary>
    /// The expected progress values are 20 for page 3 of 10, 0 for page 1 of 1, and 99 for
    /// exporting and for a complete state. An unknown phase falls back to the preparation heading
    /// with 0.
    /// </summary>
    [Theory]
    [InlineData("{'phase':'verifying'}", "Проверка локальных компонентов и моделей...", 0)]
    [InlineData("{'phase':'loading_models'}", "Загрузка OCR-моделей в память...", 0)]
    [InlineData("{'phase':'processing','page':3,'page_count':10}", "Распознаётся страница 3 из 10", 20)]
    [InlineData("{'phase':'processing','page':1,'page_count':1}", "Распознаётся страница 1 из 1", 0)]
    [InlineData("{'phase':'exporting'}", "Создание выбранных форматов...", 99)]
    [InlineData("{'phase':'complete','terminal':true}", "Завершение задания и сохранение результатов...", 99)]
    [InlineData("{'phase':'something'}", "Подготовка локального задания...", 0)]
    public void RunningPhasesGiveHeadingAndProgress(string json, string heading, int progress)
    {
        // Finished is false, so even a terminal complete state is shown as still running.
        var presentation = JobPresentation.Create(State(json), false, 0);
        Assert.Equal(heading, presentation.Heading);
        Assert.Equal(progress, presentation.Progress);
        Assert.False(presentation.Finished);
        Assert.True(presentation.ShowProgress);
    }

    [Theory]
    [InlineData(0, 5)]
    [InlineData(6, 5)]
    [InlineData(1, 0)]
    public void PageOutsideRangeIsRejected(int page, int count)
    {
        // The cases are page 0, a page past the count, and any page when page_count is 0.
        var state = State("{'phase':'processing','page':" + page + ",'page_count':" + count + "}");
        Assert.Throws<FormatException>(() => JobPresentation.Create(state, false, 0));
    }

    [Theory]
    [InlineData("{'phase':'complete'}", 0)]
    [InlineData("{'phase':'complete','terminal':'true'}", 0)]
    [InlineData("{'phase':'exporting','terminal':true}", 0)]
    [InlineData("{'phase':'complete','terminal':true}", 3)]
    [InlineData(null, 1)]
    public void FinishWithoutConfirmationIsFailure(string json, int exitCode)
    {
        // A missing terminal flag, the string 'true' instead of a boolean, a terminal exporting
        // phase, a nonzero exit after complete, or a null state all give the same failure heading.
        // The exit code is always quoted in the details.
        var presentation = JobPresentation.Create(json == null ? null : State(json), true, exitCode);
        Assert.True(presentation.Finished && presentation.Failed);
        Assert.False(presentation.ShowProgress);
        Assert.Equal(100, presentation.Progress);
        Assert.Equal("Завершено с ошибкой. Обработка больше не выполняется.", presentation.Heading);
        Assert.Contains("Код выхода: " + exitCode + ".", presentation.Details);
    }

    [Fact]
    public void CompleteListsCountsFormatsAndReview()
    {
        // Recognised 3 of 4 comes from done 2 plus needs_review 1. With phase complete,
        // failed_pages and page_error_codes add no lines and CanRetry stays false. Review is set
        // and progress stays shown.
        var presentation = JobPresentation.Create(State(
            "{'terminal':true,'phase':'complete','page_count':4,'counts':{'done':2,'needs_review':1,'error':0}," +
            "'failed_pages':[2],'page_error_codes':['x'],'available_formats':['txt','md'],'numeric_review':['стр. 1: итог']}"), true, 0);
        Assert.False(presentation.Failed);
        Assert.True(presentation.Review && presentation.ShowProgress);
        Assert.False(presentation.CanRetry);
        Assert.Equal("Завершено. Обработка больше не выполняется.", presentation.Heading);
        var lines = presentation.Details.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.Equal(new[] {
            "Распознано: 3 из 4. Ошибок страниц: 0. Требуют сверки: 1.",
            "Сохранены форматы: txt, md.",
            "Проверка чисел: стр. 1: итог. Подробности — в файле numeric-review.txt в папке результатов. Числа автоматически не исправлялись.",
            "Страницы с предупреждениями обработаны, но их текст и расположение элементов нужно сверить с оригиналом.",
            "Выбранные результаты сохранены. Проверьте распознанный текст перед использованием." }, lines);
    }

    [Fact]
    public void ErrorsListFailedPagesExportErrorsAndCodes()
    {
        // An incomplete phase with failed pages allows retry. The pdf key of export_errors is
        // shown as PDF. The code storage_quota_or_io_error maps to a fixed sentence instead of
        // being printed raw.
        var presentation = JobPresentation.Create(State(
            "{'terminal':true,'phase':'incomplete','page_count':3,'counts':{'done':1,'error':2},'failed_pages':[2,3]," +
            "'page_error_codes':['ocr_failed'],'export_errors':{'pdf':'font missing'},'numeric_review':[],'code':'storage_quota_or_io_error'}"), true, 1);
        Assert.True(presentation.Failed && presentation.CanRetry);
        Assert.False(presentation.Review || presentation.ShowProgress);
        Assert.Equal("Завершено с ошибками. Обработка больше не выполняется.", presentation.Heading);
        Assert.Equal(new[] {
            "Распознано: 1 из 3. Ошибок страниц: 2. Требуют сверки: 0.",
            "Страницы с ошибками: 2, 3. Нажмите «Повторить страницы с ошибками».",
            "Коды ошибок страниц: ocr_failed.",
            "Ошибки экспорта: PDF: font missing.",
            "Ошибка записи или лимит хранения. Освободите место или перенесите завершённые задания в архив перед продолжением." },
            presentation.Details.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
    }

    [Theory]
    [InlineData("cancelled", "worker_timeout", false, "Отменено. Обработка больше не выполняется.", "Обработчик превысил допустимое время ожидания. Готовые страницы сохранены.")]
    [InlineData("error", "bad_model", true, "Завершено с ошибками. Обработка больше не выполняется.", "Код: bad_model.")]
    public void CancelledAndErrorKeepTheirOwnLines(string phase, string code, bool failed, string heading, string codeLine)
    {
        // Cancelled and error phases give only the code line, plus a resume line when cancelled.
        // No count or failed-page lines appear, and Review is expected true with
        // numeric_review_count 2 and no needs_review. worker_timeout maps to a sentence, while the
        // unknown bad_model is printed as "Код: bad_model.".
        var presentation = JobPresentation.Create(State(
            "{'terminal':true,'phase':'" + phase + "','counts':{'error':0},'failed_pages':[1],'numeric_review_count':2,'code':'" + code + "'}"), true, 9);
        Assert.Equal(failed, presentation.Failed);
        Assert.True(presentation.Review);
        Assert.False(presentation.CanRetry || presentation.ShowProgress);
        Assert.Equal(heading, presentation.Heading);
        var expected = new List<string> { codeLine };
        if (phase == "cancelled") expected.Add("Готовые страницы сохранены. Задание можно продолжить.");
        Assert.Equal(expected.ToArray(), presentation.Details.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
    }

    [Fact]
    public void LongListsAreCutAfterTwentyItems()
    {
        // With 25 failed pages, the first 20 are listed and the rest become one ellipsis item.
        var pages = string.Join(",", System.Linq.Enumerable.Range(1, 25));
        var presentation = JobPresentation.Create(State(
            "{'terminal':true,'phase':'incomplete','counts':{'error':25},'failed_pages':[" + pages + "]}"), true, 0);
        Assert.Equal("Страницы с ошибками: 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, …. Нажмите «Повторить страницы с ошибками».",
            presentation.Details);
    }
}

public class AuthorCreditTests
{
    /// <summary>
    /// Opacity falls 255, 128, 0 over the 600 ms up to 5600, where the language turns from 0 to 1,
    /// and rises back to 255 by 6200. At 11500 language 1 is mid-fade, and at 12400 language 0 is
    /// back at full opacity. A negative time gives language 0 at full opacity.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 255)]
    [InlineData(4999, 0, 255)]
    [InlineData(5300, 0, 128)]
    [InlineData(5600, 1, 0)]
    [InlineData(5900, 1, 128)]
    [InlineData(6200, 1, 255)]
    [InlineData(11500, 1, 128)]
    [InlineData(12400, 0, 255)]
    [InlineData(-500, 0, 255)]
    public void FrameCyclesLanguagesAndFades(long milliseconds, int language, int opacity)
    {
        int actualLanguage, actualOpacity;
        AuthorCredit.Frame(milliseconds, out actualLanguage, out actualOpacity);
        Assert.Equal(language, actualLanguage);
        Assert.Equal(opacity, actualOpacity);
    }
}
