/*
 * Holds fixed Russian and English word tables for reading spoken numbers, dates, times,
 * percentages, currencies, units, counts, version and phone cues, and spoken web or email
 * addresses. Everything is built once, during static initialization of the class, and is never
 * changed afterwards. Every set and dictionary uses ordinal comparison, and every shown key is
 * lower case, so callers must pass exact lower-case word forms. Ru and En map each word form to a
 * NumEntry with value, class and flags. Any, RuEntry and EnEntry are the lookup entry points over
 * those two maps.
 */
namespace Selnerex.Core.Text;

internal static class NumLexicon
{
    /// <summary>
    /// Filled by BuildRu, which uses only its own locals, so declaring it first among the static
    /// fields does not depend on the initializers below it.
    /// </summary>
    public static readonly Dictionary<string, NumEntry> Ru = BuildRu();
    public static readonly Dictionary<string, NumEntry> En = BuildEn();

    /// <summary>
    /// Keys are the genitive month forms, values 1–12; "мая" maps to 5.
    /// </summary>
    public static readonly Dictionary<string, int> RuMonths = new(StringComparer.Ordinal)
    {
        ["января"]=1,["февраля"]=2,["марта"]=3,["апреля"]=4,["мая"]=5,["июня"]=6,
        ["июля"]=7,["августа"]=8,["сентября"]=9,["октября"]=10,["ноября"]=11,["декабря"]=12
    };
    public static readonly HashSet<string> RuDayWords = Words("числа число числу числом");
    public static readonly Dictionary<string, int> EnMonths = new(StringComparer.Ordinal)
    {
        ["january"]=1,["february"]=2,["march"]=3,["april"]=4,["may"]=5,["june"]=6,
        ["july"]=7,["august"]=8,["september"]=9,["october"]=10,["november"]=11,["december"]=12
    };
    /// <summary>
    /// Holds the largest day of each month, zero-based, so month m reads MonthDays[m - 1]. February
    /// allows 29 in every year, so this table alone accepts 29 February in any year.
    /// </summary>
    public static readonly int[] MonthDays = { 31,29,31,30,31,30,31,31,30,31,30,31 };

    public static readonly HashSet<string> RuYearWords = Words("год года году годом годе");

    public static readonly HashSet<string> RuPercent = Words("процент процента процентов проценту процентам процентом процентами проценте процентах");
    public static readonly HashSet<string> EnPercent = Words("percent percents");

    /// <summary>
    /// The concatenated pieces end with either a space or "\n", and Words splits on any whitespace,
    /// so the line breaks separate words just as spaces do.
    /// </summary>
    public static readonly HashSet<string> RuCurrency = Words(
        "рубль рубля рублей рублю рублям рублем рублями рубле рублях " +
        "доллар доллара долларов доллару долларам долларом\n" +
        "долларами долларе долларах евро копейка копейки копеек копейку копейкой копейкам копейками копейках цент цента\n" +
        "центов центам центами юань юаня юаней гривна гривны гривен гривну тенге бакс бакса баксов баксам баксами");
    /// <summary>
    /// Only the dollar and euro words map to a symbol here. The words in EnCurrency have no symbol
    /// entry.
    /// </summary>
    public static readonly Dictionary<string, string> EnSymbol = new(StringComparer.Ordinal)
    {
        ["dollar"] = "$", ["dollars"] = "$", ["buck"] = "$", ["bucks"] = "$",
        ["euro"] = "€", ["euros"] = "€"
    };
    public static readonly HashSet<string> EnCurrency = Words("cent cents ruble rubles rouble roubles yen pence");

    /// <summary>
    /// Each stem is joined with each of RuUnitEndings in BuildRuUnits, so 23 stems times 17 endings
    /// give 391 generated strings. The empty ending keeps the bare stem itself, such as "метр".
    /// </summary>
    static readonly string[] RuUnitStems = {
        "километр","метр","сантиметр","миллиметр","килограмм","грамм","литр","миллилитр","градус",
        "гигабайт","мегабайт","терабайт","килобайт","байт","пиксел","пиксель","мегапиксел","вольт","ватт","киловатт",
        "герц","гигагерц","мегагерц"
    };
    /// <summary>
    /// The endings are applied without checking whether a stem takes them, so the set also holds
    /// combinations such as "метрям".
    /// </summary>
    static readonly string[] RuUnitEndings = {
        "","а","ов","ам","ами","е","ах","у","ом","ей","я","ю","ем","и","ях","ям","ями"
    };
    /// <summary>
    /// Static initializers run in textual order, and BuildRuUnits reads RuUnitStems and
    /// RuUnitEndings. If this field moved above those two arrays, they would still be null when it
    /// runs, and the type initializer would throw.
    /// </summary>
    public static readonly HashSet<string> RuUnits = BuildRuUnits();
    public static readonly HashSet<string> EnUnits = Words(
        "kilometer kilometers kilometre kilometres km meter meters metre metres centimeter centimeters cm millimeter\n" +
        "millimeters mm mile miles foot feet inch inches yard yards kilogram kilograms kg gram grams pound pounds lb lbs\n" +
        "ounce ounces oz liter liters litre litres milliliter milliliters ml gallon gallons degree degrees gigabyte gigabytes\n" +
        "gb megabyte megabytes mb terabyte terabytes tb kilobyte kilobytes kb byte bytes pixel pixels px volt volts watt\n" +
        "watts kilowatt kilowatts kw hertz hz gigahertz ghz megahertz mhz mph kph ton tons tonne tonnes millisecond\n" +
        "milliseconds ms");

    /// <summary>
    /// Russian and English forms share one set. Some words here also appear elsewhere: "года" is in
    /// RuYearWords, "дня" in RuTimeOfDay, and "часов" and "часа" in RuHourWords. So membership in
    /// one set alone does not fix a word's role.
    /// </summary>
    public static readonly HashSet<string> CountNouns = Words(
        "раз раза человек человека людей лет года годов штук штуки минут минуты секунд секунды часов часа дней дня недель\n" +
        "недели месяцев месяца строк страниц задач\n" +
        "times people persons years minutes seconds hours days weeks months items things pages lines tasks");

    public static readonly HashSet<string> RuTimeOfDay = Words("утра вечера дня ночи");
    public static readonly HashSet<string> RuHourWords = Words("часов часа ровно");
    public static readonly HashSet<string> RuTimeEnd = Words("сегодня завтра вчера");
    public static readonly HashSet<string> RuTimePreps = Words("в во к ко");
    public static readonly HashSet<string> RuTimeFrom = Words("до после около с со от");
    public static readonly HashSet<string> EnTimePreps = Words("at by until till around before after from");
    public static readonly HashSet<string> EnTimeAfter = Words("tonight today tomorrow sharp");
    public static readonly HashSet<string> EnDayParts = Words("morning afternoon evening");

    /// <summary>
    /// Holds only English words, even though its name carries no language suffix.
    /// </summary>
    public static readonly HashSet<string> YearPreps = Words("in since by until till from of before after year circa during");

    public static readonly HashSet<string> DigitLabels = Words(
        "version v step page chapter section part level number no room gate floor track episode season day week phase\n" +
        "stage round item option line row column table figure slide grade size channel apartment suite building bus\n" +
        "route platform lane exit unit act scene verse at by until till before after around from to minus plus times x top\n" +
        "vs versus");
    /// <summary>
    /// Every entry ends in "s" but is not a plural noun.
    /// </summary>
    public static readonly HashSet<string> NotPlural = Words("is was has its this yes plus minus less unless across versus previous various does goes");
    public static readonly HashSet<string> LabelStops = Words("a an the this that these those my your our their his her its to of in on for with from by and or at is");

    public static readonly HashSet<string> VersionWords = Words("версия версии версию версией версий version versions v");
    public static readonly HashSet<string> PhoneWords = Words(
        "номер номера номеру номером номере телефон телефона телефону телефоном телефоне телефонa позвони позвоните звони\n" +
        "звоните набери наберите мобильный мобильного мобильному сотовый сотового вотсап ватсап телеграм\n" +
        "number phone call dial text mobile cell reach fax whatsapp telephone tel");
    public static readonly HashSet<string> PlusWords = Words("плюс plus");
    public static readonly HashSet<string> RuPreps = Words(
        "до от около с со из после без больше меньше более менее свыше для у к ко по против кроме вместо среди на в во за о об\n" +
        "при через над под между");

    /// <summary>
    /// Holds both Russian and English connecting words.
    /// </summary>
    public static readonly HashSet<string> ScaleLinks = Words("и или до по либо or and to");
    /// <summary>
    /// Two sets declared in one statement: the first holds "от", "с" and "со", the second "до" and
    /// "по".
    /// </summary>
    public static readonly HashSet<string> RangeFromRU = Words("от с со"), RangeToRU = Words("до по");
    public static readonly HashSet<string> DateLinksRU = Words("по до и или");

    public static readonly HashSet<string> AtWordsRU = Words("собака"), AtWordsEN = Words("at");
    public static readonly HashSet<string> DotWords = Words("точка dot");
    // Decimal marks between two numbers ("three point five"); "point" is no address joiner.
    public static readonly HashSet<string> DecimalWords = Words("точка dot point");
    public static readonly HashSet<string> SlashWords = Words("slash слэш слеш");

    /// <summary>
    /// Maps spoken separator names in both languages to one character each. "точка" and "dot" also
    /// appear in DotWords and DecimalWords.
    /// </summary>
    public static readonly Dictionary<string, string> LocalJoiners = new(StringComparer.Ordinal)
    {
        ["точка"]=".", ["dot"]=".", ["underscore"]="_", ["подчеркивание"]="_", ["дефис"]="-", ["тире"]="-",
        ["dash"]="-", ["hyphen"]="-"
    };

    /// <summary>
    /// Every value in SpokenTLD, including the Cyrillic "рф", appears in this set.
    /// </summary>
    public static readonly HashSet<string> Tlds = Words("ru рф com org net io ai dev app me");
    /// <summary>
    /// Maps Cyrillic spellings to top-level domains. Several keys map to the same value: "ай" and
    /// "аи" both give "ai", and "ап" and "апп" both give "app".
    /// </summary>
    public static readonly Dictionary<string, string> SpokenTLD = new(StringComparer.Ordinal)
    {
        ["ком"]="com",["ру"]="ru",["рф"]="рф",["орг"]="org",["нет"]="net",["ио"]="io",["ай"]="ai",["аи"]="ai",["дев"]="dev",
        ["апп"]="app",["ап"]="app",["ми"]="me",["ме"]="me"
    };
    /// <summary>
    /// Maps Cyrillic spellings of brand names to their Latin forms. Several spellings of the same
    /// name map to one value, for example the five variants giving "gmail".
    /// </summary>
    public static readonly Dictionary<string, string> Brands = new(StringComparer.Ordinal)
    {
        ["джимейл"]="gmail",["гмейл"]="gmail",["гмэйл"]="gmail",["джимэйл"]="gmail",["жмейл"]="gmail",
        ["гугл"]="google",["яндекс"]="yandex",["мейл"]="mail",["мэйл"]="mail",["рамблер"]="rambler",["аутлук"]="outlook",
        ["хотмейл"]="hotmail",["айклауд"]="icloud",["яху"]="yahoo",["протонмейл"]="protonmail",["протон"]="proton",
        ["гитхаб"]="github",["гитлаб"]="gitlab",["ютуб"]="youtube",["фейсбук"]="facebook",["инстаграм"]="instagram",
        ["телеграм"]="telegram",["вк"]="vk",["вконтакте"]="vk",["озон"]="ozon",["авито"]="avito",["хабр"]="habr",
        ["майкрософт"]="microsoft",["эпл"]="apple",["амазон"]="amazon",["ноушн"]="notion",["фигма"]="figma",
        ["слак"]="slack",["зум"]="zoom",["линкедин"]="linkedin",["твиттер"]="twitter",["сбер"]="sber",
        ["тинькофф"]="tinkoff",["вордпресс"]="wordpress",["супабейс"]="supabase",["верцел"]="vercel"
    };

    /// <summary>
    /// Holds function words, pronouns, frequent verbs and address-related nouns of both languages
    /// in one set.
    /// </summary>
    public static readonly HashSet<string> AddressStops = Words(
        "на в во по к ко у с со о об от до и а но или мне мой моя мое мою мои твой твоя наш ваш его ее их это вот там тут\n" +
        "почта почту почте почты почтой адрес адреса адресу ящик имейл емейл email е-мейл пиши напиши пришли отправь сайт\n" +
        "сайте сайта ссылка ссылку письмо пожалуйста ну типа меня тебя нас вас\n" +
        "i me my mine you your yours he him his she her hers it its we us our ours they them their theirs is am are was were\n" +
        "be been being do does did have has had will would can could should may might must work works worked working live\n" +
        "lives lived living stay stays stayed meet meets met meeting look looks looked looking find found available online\n" +
        "reach reached contact contacted email emailed mail mailed write wrote message messaged see saw seen visit visited\n" +
        "arrive arrived here there home someone somebody anyone everyone people a an the this that these those to of in on\n" +
        "for with from by and or but not no so up out off over into onto as if then than also just only still even back");

    /// <summary>
    /// Passing a null separator array splits on every whitespace character, and RemoveEmptyEntries
    /// drops the gaps left by runs of spaces or newlines. Repeated words collapse into one entry in
    /// the set.
    /// </summary>
    static HashSet<string> Words(string s) => new(s.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);

    static HashSet<string> BuildRuUnits()
    {
        // Starts with the forms of "тонна" and the abbreviations, which the stem-and-ending
        // product cannot produce.
        var set = Words("тонна тонны тонн тонну тонной тоннам тоннами тоннах км кг мм см мл гб мб тб кб мс мп");
        foreach (var s in RuUnitStems) foreach (var e in RuUnitEndings) set.Add(s + e);
        return set;
    }

    /// <summary>
    /// Later writes overwrite earlier ones, because Add and the direct assignments use the indexer.
    /// This allows the ordinal pass to skip existing keys, and the irregular "третий" forms to
    /// replace keys unconditionally.
    /// </summary>
    static Dictionary<string, NumEntry> BuildRu()
    {
        var d = new Dictionary<string, NumEntry>(StringComparer.Ordinal);

        // Splits forms on single spaces. The fourth NumEntry argument is true only for forms
        // listed in bare. For example, in the thousand row "тысяча" and "тысячу" get true and
        // "тысячи" gets false.
        void Add(string forms, long value, NumCls cls, string[] bare = null, bool ordinal = false)
        {
            foreach (var f in forms.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                d[f] = new NumEntry(value, cls, ordinal, bare is not null && Array.Exists(bare, w => w == f), false, false);
        }

        Add("ноль нуль нуля нулю нулем нуле", 0, NumCls.Zero);
        Add("один одна одно одни одного одной одному одним одною одном одних одними одну", 1, NumCls.Unit);
        Add("два две двух двум двумя", 2, NumCls.Unit);
        Add("три трех трем тремя", 3, NumCls.Unit);
        Add("четыре четырех четырем четырьмя", 4, NumCls.Unit);
        Add("пять пяти пятью", 5, NumCls.Unit);
        Add("шесть шести шестью", 6, NumCls.Unit);
        Add("семь семи семью", 7, NumCls.Unit);
        Add("восемь восьми восемью восьмью", 8, NumCls.Unit);
        Add("девять девяти девятью", 9, NumCls.Unit);
        string[] teens = { "десять","одиннадцать","двенадцать","тринадцать","четырнадцать","пятнадцать","шестнадцать","семнадцать","восемнадцать","девятнадцать" };
        for (int i = 0; i < teens.Length; i++)
        {
            string v = teens[i];
            // v[..^1] drops the final "ь", so "десять" yields "десять", "десяти" and "десятью"
            // with value 10 + 0. "девятнадцать" at i = 9 yields 19.
            Add($"{v} {v[..^1]}и {v}ю", 10 + i, NumCls.Teen);
        }
        Add("двадцать двадцати двадцатью", 20, NumCls.Tens); Add("тридцать тридцати тридцатью", 30, NumCls.Tens);
        // "сорока" is written directly, and its sixth NumEntry argument is true. It is the only Ru
        // entry with that argument set.
        Add("сорок", 40, NumCls.Tens); d["сорока"] = new NumEntry(40, NumCls.Tens, false, false, false, true);
        Add("пятьдесят пятидесяти пятьюдесятью", 50, NumCls.Tens); Add("шестьдесят шестидесяти шестьюдесятью", 60, NumCls.Tens);
        Add("семьдесят семидесяти семьюдесятью", 70, NumCls.Tens);
        Add("восемьдесят восьмидесяти восемьюдесятью восьмьюдесятью", 80, NumCls.Tens);
        Add("девяносто девяноста", 90, NumCls.Tens);
        Add("сто ста", 100, NumCls.Hundreds);
        Add("двести двухсот двумстам двумястами двухстах", 200, NumCls.Hundreds);
        Add("триста трехсот тремстам тремястами трехстах", 300, NumCls.Hundreds);
        Add("четыреста четырехсот четыремстам четырьмястами четырехстах", 400, NumCls.Hundreds);
        Add("пятьсот пятисот пятистам пятьюстами пятистах", 500, NumCls.Hundreds);
        Add("шестьсот шестисот шестистам шестьюстами шестистах", 600, NumCls.Hundreds);
        Add("семьсот семисот семистам семьюстами семистах", 700, NumCls.Hundreds);
        Add("восемьсот восьмисот восьмистам восемьюстами восьмьюстами восьмистах", 800, NumCls.Hundreds);
        Add("девятьсот девятисот девятистам девятьюстами девятистах", 900, NumCls.Hundreds);
        Add("тысяча тысячу тысячи тысяче тысячей тысячью тысяч тысячам тысячами тысячах", 1000, NumCls.Scale, new[] { "тысяча", "тысячу" });
        // The empty first ending makes the stem itself a form, and it is the only form listed in
        // bare. So "миллион" gets the fourth flag and "миллиона" does not. Each form gets the
        // value 1000000.
        foreach (var (stem, val) in new[] { ("миллион", 1000000L), ("миллиард", 1000000000L) })
            Add(string.Join(" ", new[]{ "", "а","у","ом","е","ы","ов","ам","ами","ах" }.Select(e => stem + e)), val, NumCls.Scale, new[] { stem });

        // Ordinal stems paired with value and class. "трет" is absent because the forms of
        // "третий" do not follow these endings and are added separately below.
        var ruOrdBases = new[]
        {
            ("перв",1L,NumCls.Unit), ("втор",2L,NumCls.Unit), ("четверт",4L,NumCls.Unit), ("пят",5L,NumCls.Unit),
            ("шест",6L,NumCls.Unit), ("седьм",7L,NumCls.Unit), ("восьм",8L,NumCls.Unit), ("девят",9L,NumCls.Unit),
            ("десят",10L,NumCls.Teen), ("одиннадцат",11L,NumCls.Teen), ("двенадцат",12L,NumCls.Teen), ("тринадцат",13L,NumCls.Teen),
            ("четырнадцат",14L,NumCls.Teen), ("пятнадцат",15L,NumCls.Teen), ("шестнадцат",16L,NumCls.Teen), ("семнадцат",17L,NumCls.Teen),
            ("восемнадцат",18L,NumCls.Teen), ("девятнадцат",19L,NumCls.Teen), ("двадцат",20L,NumCls.Tens), ("тридцат",30L,NumCls.Tens),
            ("сороков",40L,NumCls.Tens), ("пятидесят",50L,NumCls.Tens), ("шестидесят",60L,NumCls.Tens), ("семидесят",70L,NumCls.Tens),
            ("восьмидесят",80L,NumCls.Tens), ("девяност",90L,NumCls.Tens), ("сот",100L,NumCls.Hundreds), ("двухсот",200L,NumCls.Hundreds),
            ("трехсот",300L,NumCls.Hundreds), ("четырехсот",400L,NumCls.Hundreds), ("пятисот",500L,NumCls.Hundreds),
            ("шестисот",600L,NumCls.Hundreds), ("семисот",700L,NumCls.Hundreds), ("восьмисот",800L,NumCls.Hundreds),
            ("девятисот",900L,NumCls.Hundreds), ("тысячн",1000L,NumCls.Scale), ("двухтысячн",2000L,NumCls.Scale),
        };
        // Every ending is added to every stem, so "перв" gives forms from "первый" through
        // "первыми".
        var ruOrdEndings = new[] { "ый","ой","ая","ое","ого","ому","ым","ом","ую","ые","ых","ыми" };
        foreach (var (stem, val, cls) in ruOrdBases) foreach (var e in ruOrdEndings)
        {
            // Keeps any entry already present, cardinals included, rather than replacing it with
            // an ordinal entry for the same spelling.
            if (d.ContainsKey(stem + e)) continue;
            // Marks every form as ordinal. The fourth flag is set only for the Scale stems, so
            // "тысячный" and "двухтысячный" (value 2000) carry it.
            d[stem + e] = new NumEntry(val, cls, true, cls == NumCls.Scale, false, false);
        }
        // The forms of "третий" are irregular, so they are written here with value 3, ordinal
        // true, and replace any earlier key.
        foreach (var w in "третий третья третье третьего третьему третьим третьем третью третьей третьи третьих третьими".Split(' ')) d[w] = new NumEntry(3, NumCls.Unit, true, false, false, false);
        // Fraction words get value 0, the ordinal flag and the fifth NumEntry argument set to
        // true. Their quantity is therefore not stored in the value.
        foreach (var w in "половина половины половину половиной половине треть трети четверть четверти четвертью".Split(' ')) d[w] = new NumEntry(0, NumCls.Unit, true, false, true, false);
        return d;
    }

    /// <summary>
    /// Each entry is written once with the fourth flag false, so no English form carries it.
    /// "hundred" gets the class HundredWord, while the Russian hundreds words get the class
    /// Hundreds.
    /// </summary>
    static Dictionary<string, NumEntry> BuildEn()
    {
        var en = new Dictionary<string, NumEntry>(StringComparer.Ordinal);
        var units = new[] { ("one",1),("two",2),("three",3),("four",4),("five",5),("six",6),("seven",7),("eight",8),("nine",9) };
        foreach (var (w, v) in units) en[w] = new NumEntry(v, NumCls.Unit, false, false, false, false);
        var teens = new[] { "ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen" };
        // Index i gives 10 + i, so "ten" is 10 and "nineteen" is 19.
        for (int i = 0; i < 10; i++) en[teens[i]] = new NumEntry(10 + i, NumCls.Teen, false, false, false, false);
        var tens = new[] { "twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety" };
        // Value 20 + 10·i, so i = 3, "fifty", gives 50.
        for (int i = 0; i < 8; i++) en[tens[i]] = new NumEntry(20 + 10 * i, NumCls.Tens, false, false, false, false);
        en["zero"] = new NumEntry(0, NumCls.Zero, false, false, false, false);
        // "oh" and "and" carry value 0 with their own classes, Oh and And, so callers can tell
        // them apart from "zero", which has the class Zero.
        en["oh"] = new NumEntry(0, NumCls.Oh, false, false, false, false);
        en["and"] = new NumEntry(0, NumCls.And, false, false, false, false);
        en["hundred"] = new NumEntry(100, NumCls.HundredWord, false, false, false, false);
        en["thousand"] = new NumEntry(1000, NumCls.Scale, false, false, false, false);
        en["million"] = new NumEntry(1000000, NumCls.Scale, false, false, false, false);
        en["billion"] = new NumEntry(1000000000, NumCls.Scale, false, false, false, false);
        var ordUnits = new[] { ("first",1),("second",2),("third",3),("fourth",4),("fifth",5),("sixth",6),("seventh",7),("eighth",8),("ninth",9) };
        foreach (var (w, v) in ordUnits) en[w] = new NumEntry(v, NumCls.Unit, true, false, false, false);
        var ordTeens = new[] { "tenth","eleventh","twelfth","thirteenth","fourteenth","fifteenth","sixteenth","seventeenth","eighteenth","nineteenth" };
        for (int i = 0; i < 10; i++) en[ordTeens[i]] = new NumEntry(10 + i, NumCls.Teen, true, false, false, false);
        var ordTens = new[] { "twentieth","thirtieth","fortieth","fiftieth","sixtieth","seventieth","eightieth","ninetieth" };
        for (int i = 0; i < 8; i++) en[ordTens[i]] = new NumEntry(20 + 10 * i, NumCls.Tens, true, false, false, false);
        en["hundredth"] = new NumEntry(100, NumCls.HundredWord, true, false, false, false);
        en["thousandth"] = new NumEntry(1000, NumCls.Scale, true, false, false, false);
        // Only plural fraction forms are listed, apart from "half" and "quarter". So "third" stays
        // the ordinal 3 from ordUnits, while "thirds" is a fraction entry with value 0.
        foreach (var w in "half halves quarter quarters thirds fourths fifths sixths sevenths eighths ninths tenths hundredths thousandths".Split(' ')) en[w] = new NumEntry(0, NumCls.Unit, true, false, true, false);
        return en;
    }

    /// <summary>
    /// Checks Ru first and En only on a miss, so a key in both maps resolves to the Russian entry.
    /// It returns null when the word is in neither map.
    /// </summary>
    public static NumEntry? Any(string word) => Ru.TryGetValue(word, out var ru) ? ru : (En.TryGetValue(word, out var en) ? en : null);
    public static NumEntry? RuEntry(string word) => Ru.TryGetValue(word, out var ru) ? ru : null;
    public static NumEntry? EnEntry(string word) => En.TryGetValue(word, out var en) ? en : null;
}
