/*
 * Runs NumberRules.Apply over spoken English and Russian phrases and checks two things: the
 * written text it returns, and the tally's log of which kinds it rewrote and how many of each. The
 * Run helper turns on both languages, passes any protected terms and reads the log from a fresh
 * Tally on every call. Row tests cover numbers, dates, times, money, measures, ranges, phone
 * numbers, emails and URLs. The other tests check that protected terms, plain words and written
 * addresses are left alone, and that the language list decides which tables run.
 */
using Selnerex.Core.Text;

namespace Selnerex.Tests.CoreText;

[TestClass]
public class NumberRulesTests
{
    /// <summary>
    /// Both tables are on for every Run. The English rows pass with "en-US", so a region suffix
    /// still selects the English table, just as "ru-RU" selects the Russian one in
    /// LanguagesChooseTheTables.
    /// </summary>
    static readonly string[] Both = ["ru", "en-US"];

    static string Run(string text, out string? log, params string[] @protected)
    {
        // A new Tally for each call keeps every row's log to its own rewrites. LogText stays null
        // when nothing was rewritten, which is what the plain-text checks expect.
        var tally = new NumberRules.Tally();
        var result = NumberRules.Apply(text, Both, @protected, tally);
        log = tally.LogText;
        return result;
    }

    /// <summary>
    /// Each log gives the kind of rewrite and a count. The first row rewrites two numbers in one
    /// sentence, so its log reads "number 2". Grouped thousands come out as "12,500" in English but
    /// with a non-breaking space in Russian.
    /// </summary>
    [TestMethod]
    [DataRow("we sold twenty five boxes and three hundred and two cups", "we sold 25 boxes and 302 cups", "number 2")]
    [DataRow("The twenty first century", "The 21st century", "number 1")]
    [DataRow("пришли сто двадцать пять человек", "пришли 125 человек", "number 1")]
    [DataRow("двадцать первого ряда", "21-го ряда", "number 1")]
    [DataRow("it costs two and a half", "it costs 2.5", "decimal 1")]
    [DataRow("три с половиной", "3,5", "decimal 1")]
    [DataRow("Interest is three point five percent.", "Interest is 3.5%.", "percent 1")]
    [DataRow("The city has two point five million people.", "The city has 2.5 million people.", "decimal 1")]
    [DataRow("three quarters of them", "3/4 of them", "decimal 1")]
    [DataRow("я сделал две трети", "я сделал 2/3", "decimal 1")]
    [DataRow("we met on March fifth twenty twenty four", "we met on March 5, 2024", "date 1")]
    [DataRow("born in nineteen oh five", "born in 1905", "date 1")]
    [DataRow("it was twenty twenty four already", "it was 2024 already", "date 1")]
    [DataRow("March fifteenth, twenty twenty four", "March 15, 2024", "date 1")]
    [DataRow("пятого марта две тысячи двадцать четвертого года", "5 марта 2024 года", "date 1")]
    [DataRow("в две тысячи двадцатом году", "в 2020 году", "date 1")]
    [DataRow("call me at five thirty tomorrow", "call me at 5:30 tomorrow", "time 1")]
    [DataRow("at nine oh five", "at 9:05", "time 1")]
    [DataRow("встречаемся в семь утра", "встречаемся в 7 утра", "time 1")]
    [DataRow("growth of twenty percent", "growth of 20%", "percent 1")]
    [DataRow("скидка пять процентов", "скидка 5%", "percent 1")]
    [DataRow("it was twenty dollars and fifty cents", "it was $20.50", "money 1")]
    [DataRow("two and a half dollars", "$2.50", "money 1")]
    [DataRow("двадцать рублей пятьдесят копеек", "20 рублей 50 копеек", "money 1")]
    [DataRow("five kilometers away", "5 kilometers away", "measure 1")]
    [DataRow("около трех тысяч километров", "около 3000 километров", "measure 1")]
    [DataRow("from five to ten minutes", "from 5 to 10 minutes", "range 1")]
    [DataRow("от двух до трех тысяч", "от 2000 до 3000", "range 1")]
    [DataRow("plus seven nine one six one two three four five six seven", "+79161234567", "phone 1")]
    [DataRow("мой номер восемь девятьсот шестнадцать сто двадцать три сорок пять шестьдесят семь", "мой номер 8 916 123 45 67", "phone 1")]
    [DataRow("version two dot one dot three", "version 2.1.3", "number 1")]
    [DataRow("I live at one two three Main Street.", "I live at 123 Main Street.", "number 1")]
    [DataRow("twelve thousand five hundred", "12,500", "number 1")]
    [DataRow("двенадцать тысяч пятьсот", "12\u00A0500", "number 1")]
    public void WritesEachKind(string spoken, string written, string log)
    {
        Assert.AreEqual(written, Run(spoken, out var got));
        Assert.AreEqual(log, got);
    }

    /// <summary>
    /// Addresses are assembled from spoken "at", "dot" and "slash" and their Russian words. In the
    /// last row a lone "dot" with no address around it is left as spoken and the log stays null.
    /// </summary>
    [TestMethod]
    [DataRow("write to ivan dot petrov at gmail dot com please", "write to ivan.petrov@gmail.com please", "email 1")]
    [DataRow("My email is John.Smith at Gmail Dot Com", "My email is john.smith@gmail.com", "email 1")]
    [DataRow("иван собака яндекс точка ру, пиши", "иван@yandex.ru, пиши", "email 1")]
    [DataRow("open github dot com slash selnerex now", "open github.com/selnerex now", "url 1")]
    [DataRow("сайт гугл точка ком", "сайт google.com", "url 1")]
    [DataRow("look at this dot and that", "look at this dot and that", null)]
    public void WritesAddresses(string spoken, string written, string? log)
    {
        Assert.AreEqual(written, Run(spoken, out var got));
        Assert.AreEqual(log, got);
    }

    [TestMethod]
    public void LeavesProtectedTermsAndPlainWords()
    {
        // The protected term matches regardless of case, so "four" inside "the four seasons" stays
        // a word while "twenty five" is still written as 25. The log adds "kept 1" for the term it
        // protected.
        Assert.AreEqual("book the four seasons for 25 people",
            Run("book the four seasons for twenty five people", out var log, "Four Seasons"));
        Assert.AreEqual("number 1, kept 1", log);
        // Small numbers without a context, pronouns and "one of" stay words.
        var plain = "one of them took two and left, a hundred and fifty. Сорока летит, тысяча извинений. At first I thought";
        Assert.AreEqual(plain, Run(plain, out log));
        // When nothing was rewritten the log is null, not an empty string.
        Assert.IsNull(log);
        // A written address keeps its number words.
        Assert.AreEqual("mail ivan.one@gmail.com", Run("mail ivan.one@gmail.com", out _));
    }

    [TestMethod]
    public void LanguagesChooseTheTables()
    {
        // Only the tables named by the language list run. "fr" selects neither table, "en"
        // rewrites only the English words, and "ru-RU" rewrites only the Russian ones.
        Assert.AreEqual("twenty five и двадцать пять", NumberRules.Apply("twenty five и двадцать пять", ["fr"]));
        Assert.AreEqual("25 и двадцать пять", NumberRules.Apply("twenty five и двадцать пять", ["en"]));
        Assert.AreEqual("twenty five и 25", NumberRules.Apply("twenty five и двадцать пять", ["ru-RU"]));
    }
}
