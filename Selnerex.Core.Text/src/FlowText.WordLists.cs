using System.Collections.Generic;

namespace Selnerex.Core.Text;

// Turns recognizer output into something that reads like text.
//
// Russian text comes out of the recognizer as one unbroken run of lower-case
// words: no capitals, no punctuation, and no agreement on whether a number is
// a figure or a word. Spoken commands such as "с новой строки" or "открыть
// скобку" are words too, so they have to be told apart from dictation.
internal sealed partial class FlowText {
    /// <summary>
    /// This set is built with new() rather than W, so it uses the default ordinal, case-sensitive
    /// string comparer. The same holds for every other set built with new(). Entries are lower
    /// case, so input must be lower-cased before a lookup.
    /// </summary>
    private static readonly HashSet<string> NamedLetter = new HashSet<string>
    {
        "буква", "букву", "буквы", "буквой", "звук", "звука",
        "letter", "letters", "sound", "say", "скажи", "размер", "размера", "размере", "размером", "размеру", "size"
    };

    // Spoken letter names.
    internal static readonly HashSet<string> LetterNames = W(
        "эй би бэ си це ди дэ эф джи жэ гэ эйч аш ха ай джей кей ка эл эль эм эн оу пи пэ кью ку ар эр эс ти тэ ю ви вэ\nдабл дабл-ю дабью икс экс уай вай игрек зед зет зэ");

    // Filler that only means something inside an utterance. "ну" from the
    // speaker must not vanish, but "вот" between clauses usually is a filler
    // while "вот" at the very start points at something, see [Apply].

    internal static readonly Filler[] RuFillers =
    {
        new Filler(new[] { "это", "самое" }, FillerKind.Anywhere),
        new Filler(new[] { "в", "общем-то" }, FillerKind.Anywhere),
        new Filler(new[] { "как", "бы" }, FillerKind.Anywhere),
        new Filler(new[] { "типа" }, FillerKind.Anywhere),
        new Filler(new[] { "короче" }, FillerKind.Anywhere),
        new Filler(new[] { "ну" }, FillerKind.StartOrBetween),
    };

    /// <summary>
    /// Only a leading "so" is listed as a filler here. The same word also sits in CommaConjunctions
    /// and EnHedgeClosers.
    /// </summary>
    internal static readonly Filler[] EnFillers =
    {
        new Filler(new[] { "you", "know" }, FillerKind.Anywhere),
        new Filler(new[] { "i", "mean" }, FillerKind.StartOrBetween),
        new Filler(new[] { "like" }, FillerKind.StartOrBetween),
        new Filler(new[] { "so" }, FillerKind.StartOnly),
    };

    // Extra Russian fillers.
    // "ну вот не работает" -> "ну вот" at the start is a lead-in (StartOrEnd);
    // "вот здесь" mid clause stays; trailing "ну вот" is also removed.
    internal static readonly Filler[] ExtraRuFillers =
    {
        new Filler(new[] { "ну", "вот" }, FillerKind.StartOrEnd),
        new Filler(new[] { "вот" }, FillerKind.StartOrEnd),
        new Filler(new[] { "значит" }, FillerKind.StartOnly),
        new Filler(new[] { "в", "общем" }, FillerKind.StartOrBetween),
        new Filler(new[] { "так", "сказать" }, FillerKind.BetweenOnly),
        new Filler(new[] { "собственно", "говоря" }, FillerKind.BetweenOnly),
        new Filler(new[] { "собственно" }, FillerKind.BetweenOnly),
    };

    // Extra English fillers.
    internal static readonly Filler[] ExtraEnFillers =
    {
        new Filler(new[] { "basically" }, FillerKind.BetweenOnly),
        new Filler(new[] { "kind", "of" }, FillerKind.BetweenOnly),
        new Filler(new[] { "sort", "of" }, FillerKind.BetweenOnly),
        new Filler(new[] { "actually" }, FillerKind.StartOnly),
    };

    /// <summary>
    /// "короче" is also an Anywhere filler in RuFillers.
    /// </summary>
    private static readonly HashSet<string> Comparatives = W(
        "проще лучше хуже легче дольше короче длиннее понятнее яснее четче точнее быстрее быстрей скорее скорей медленнее\nбольше меньше раньше позже дальше ближе выше ниже шире тише громче ярче мягче жестче строже дороже дешевле чаще\nреже глубже тоньше толще круче чище живее");

    // The commas a speaker would have put in place: around interjections and
    // before subordinating conjunctions.
    private static readonly HashSet<string> CommaInterjections = new()
    {
        "да", "нет", "ладно", "хорошо", "окей", "ок", "так", "вот", "слушай", "слушайте", "смотри", "смотрите",
        "привет", "спасибо", "пожалуйста", "здравствуйте", "здравствуй", "извините", "извини", "простите", "прости",
        "блин", "ой", "эх", "ах", "ох", "боже", "кстати", "например", "во-первых", "во-вторых", "в-третьих",
        "говорят", "yes", "no", "yeah", "yep", "nope", "ok", "okay", "well", "hey", "hi", "hello", "thanks",
        "sure", "right", "oh"
    };

    /// <summary>
    /// "а" and "но" are in this set and also in Bound.
    /// </summary>
    private static readonly HashSet<string> CommaConjunctions = new()
    {
        "что", "чтобы", "но", "а", "который", "которая", "которое", "которые", "которого", "которой", "когда", "если",
        "потому", "хотя", "где", "куда", "откуда", "пока", "как", "чем",
        "but", "which", "who", "whose", "whom", "although", "though", "so", "because"
    };

    // Words that bind left or right and so cannot carry a comma around them.
    private static readonly HashSet<string> Bound = new()
    {
        "я", "ты", "он", "она", "оно", "мы", "вы", "они", "это", "и", "а", "но", "или", "в", "во", "на", "с", "со", "к", "у", "о",
        "по", "за", "до", "от", "из", "для", "не",
        "the", "a", "an", "and", "but", "or", "i", "we", "you", "he", "she", "it", "they", "to", "of", "in", "on",
        "at", "for", "with", "my", "your", "is", "was", "are", "were", "not"
    };

    // --- Bare-list fallback ----------------------------------------------

    // Possessive determiners and pronouns a sentence introduces a framework
    // with. "наша цель, чтобы каждый ..." opens with one, which is why it is a
    // list and "ему предстоит" is not.
    internal static readonly HashSet<string> RuDeterminers = W(
        "мой моя мое мои твой твоя твое твои наш наша наше наши ваш ваша ваше ваши свой своя свое свои этот эта это эти тот\nта то те весь вся все каждый каждая каждое любой любая любое один одна одно такой такая такое");

    // Endings a verb form can carry.
    private static readonly string[] VerbSuffixes =
    {
        "ла", "ло", "ли", "ть", "ться", "чь", "лся", "лась", "лось", "лись", "ает", "яет", "ует", "еет", "ит", "ют", "ят", "ут", "жат", "чат", "шат", "щат",
        "ете", "ется", "ится", "утся", "ются", "ятся", "ем", "им", "у", "ю"
    };

    // Words that are already complete commands, values, or time answers. A
    // second one adjacent is the same quantity spoken twice over, not a
    // corrected word, so the detector leaves it alone.
    private static readonly HashSet<string> Doubled = W(
        "да нет так ну вот очень много давно тихо быстро скорей скорее чуть еле пока ха хи хе хо бай спасибо иди идём давай\nладно ой ай ага угу кис тук бла ля раз мяу гав кап динь бом тик так хорошо привет здравствуй алло стоп\nyes no yeah very bye ha he ho so that had is knock blah really go come now there well tsk boo choo night hush\nchop tut wait okay ok hey more far long many much bang ding dong tick tock hip hello hi la na\nноль один одна два две три четыре пять шесть семь восемь девять десять двадцать тридцать сорок пятьдесят сто\nzero one two three four five six seven eight nine ten twenty thirty forty fifty hundred oh");

    private static readonly HashSet<string> DoubledEnglish = new()
    {
        "her", "will", "can", "do", "does", "in", "on", "by", "you"
    };

    // What the speaker says to the computer.
    internal static readonly Command[] RuCommands =
    {
        Mark(new[] { "точка", "с", "запятой" }, ";", Gender.Feminine),
        Mark(new[] { "вопросительный", "знак" }, "?", Gender.Masculine),
        Mark(new[] { "восклицательный", "знак" }, "!", Gender.Masculine),
        Line(new[] { "с", "новой", "строки" }, 1, Gender.None), Line(new[] { "с", "нового", "абзаца" }, 2, Gender.None),
        Line(new[] { "новая", "строка" }, 1, Gender.Feminine), Line(new[] { "новый", "абзац" }, 2, Gender.Masculine),
        Open(new[] { "открыть", "скобку" }, "("), Open(new[] { "открой", "скобку" }, "("),
        Close(new[] { "закрыть", "скобку" }, ")"), Close(new[] { "закрой", "скобку" }, ")"),
        Open(new[] { "открыть", "кавычки" }, "«"), Open(new[] { "открой", "кавычки" }, "«"),
        Close(new[] { "закрыть", "кавычки" }, "»"), Close(new[] { "закрой", "кавычки" }, "»"),
        Back(new[] { "зачеркни", "это" }, false, true), Back(new[] { "удали", "это" }, true, true), Back(new[] { "зачеркни" }, false, true),
        Mark(new[] { "запятая" }, ",", Gender.Feminine), Mark(new[] { "точка" }, ".", Gender.Feminine), Mark(new[] { "двоеточие" }, ":", Gender.Neuter),
        Mark(new[] { "многоточие" }, "…", Gender.Neuter),
    };

    /// <summary>
    /// The closing quote has three spoken forms ("close quote", "end quote", "unquote"), but the
    /// opening quote has only "open quote". English quotes are curly marks, whereas the Russian
    /// ones are «». Every English entry carries Gender.None. "scratch that" and "delete that" pass
    /// different flags to Back.
    /// </summary>
    internal static readonly Command[] EnCommands =
    {
        Line(new[] { "new", "paragraph" }, 2, Gender.None), Line(new[] { "new", "line" }, 1, Gender.None), Line(new[] { "newline" }, 1, Gender.None),
        Mark(new[] { "question", "mark" }, "?", Gender.None), Mark(new[] { "exclamation", "point" }, "!", Gender.None), Mark(new[] { "exclamation", "mark" }, "!", Gender.None),
        Mark(new[] { "full", "stop" }, ".", Gender.None), Mark(new[] { "semi", "colon" }, ";", Gender.None),
        Open(new[] { "open", "parenthesis" }, "("), Open(new[] { "open", "paren" }, "("),
        Close(new[] { "close", "parenthesis" }, ")"), Close(new[] { "close", "paren" }, ")"),
        Open(new[] { "open", "quote" }, "“"), Close(new[] { "close", "quote" }, "”"),
        Close(new[] { "end", "quote" }, "”"),
        // Undo.
        Back(new[] { "scratch", "that" }, false, false), Back(new[] { "delete", "that" }, true, true), Close(new[] { "unquote" }, "”"),
        Mark(new[] { "comma" }, ",", Gender.None), Mark(new[] { "period" }, ".", Gender.None), Mark(new[] { "colon" }, ":", Gender.None),
        Mark(new[] { "semicolon" }, ";", Gender.None),
    };

    private static readonly HashSet<string> BindsBefore = W(
        "в во на с со к ко у о об обо по за до от из без для через под над при про перед между после вместо кроме около\nвозле среди и а но или либо ни не же ли бы то как что чем где когда тоже также даже только лишь уже еще вот это эта\nэтот эти тот та те такая такой такое какая какой какое каждая каждый каждое любая любой одна один одно моя мой мое\nтвоя твой наша наш ваша ваш своя свой его ее их чья чей вся весь все есть был была было были будет быть стоит стоял\nстояла стояло стоят стоять нужна нужен нужно надо можно нельзя должна должен должно должны лучше здесь тут там именно\nпоставь поставьте поставить ставь ставить ставлю ставим добавь добавьте добавить убери уберите убрать удали удалите\nудалить напиши напишите написать пиши писать начни начните начать начинай начинать начну начнем начинаю начинаем\nоформи оформить перенеси перенести продолжи продолжить открой открыть закрой закрыть забыл забыла забыли забудь\nпропустил пропустила пропустили видишь вижу значит называется означает пора хочу хочешь давай чтобы знак слово\nслова словом символ последняя первая word symbol term\na an the this that these those my your his her its our their any every each some no another which what whose of in\non at for to from with without by after before between about into onto like than as per via over under and or but\nnor is was are were be been being am has had have will would can could should may might must do does did not don't\nput add insert type use using need needs remove delete place missing forgot write start begin called named please");

    /// <summary>
    /// Imperative, infinitive and past forms are listed one by one, since a set matches whole
    /// strings only.
    /// </summary>
    private static readonly HashSet<string> TakesObject = W(
        "поставь поставьте поставить поставил поставила ставь ставьте ставить ставлю ставим добавь добавьте добавить добавил\nубери уберите убрать убрал удали удалите удалить удалил напиши напишите написать написал пиши писать вставь вставить\nзабыл забыла забыли пропустил пропустила пропустили нужна нужен нужно стоит\nput puts putting add adds adding added insert inserting inserted type types typed typing use uses using used need\nneeds needed remove removing removed delete deleting deleted place placing placed missing forgot write writes\nwriting wrote written");

    /// <summary>
    /// Among the entries are genitives that complete set phrases with "точка", a RuCommands word:
    /// "точка зрения", "точка кипения", "точка невозврата", and "ру" and "ком" as in a spoken web
    /// address. The English entries pair with command words the same way: "comma splice", "colon
    /// cancer", "comma separated", "line item", "line manager".
    /// </summary>
    private static readonly HashSet<string> BindsAfter = W(
        "в во на с со к ко у о об по за до от из для над под между была был было были будет стоит стояла стоял стоят нужна\nнужен не ни тут там здесь лишняя лишний лишнее зрения доступа входа выхода отсчета опоры невозврата роста кипения\nзамерзания плавления продаж сбора выдачи обмена соприкосновения пересечения равновесия ру ком нет означает\nобозначает ставится пишется читается произносится используется находится\nof in on at for to from with by after before between during over under into is was are were has had have will would\ncan could should may might must does did do ends ended starts started lasts lasted key sign splice cancer separated\ndelimited separator item items manager managers");
    /// <summary>
    /// These are the same words as the English determiner run inside BindsBefore. RuDeterminers is
    /// the Russian counterpart.
    /// </summary>
    internal static readonly HashSet<string> Determiners = new()
    {
        "a", "an", "the", "this", "that", "these", "those", "my", "your", "his", "her", "its", "our", "their", "any",
        "every", "each", "some", "no", "another", "which", "what", "whose"
    };

    // Words a request can lead into without being one: "пожалуйста" belongs in
    // a request and equally opens an answer, so it is not taken as evidence.
    private static readonly HashSet<string> PoliteBefore = new()
    {
        "пожалуйста", "можешь", "можете", "не", "нельзя", "надо", "нужно", "и",
        "просто", "хочу", "please", "could", "can", "you", "don't", "not", "never", "and",
        "to", "want", "just"
    };

    /// <summary>
    /// Every entry ends in "ла" or "ли", endings listed in both VerbSuffixes and VerbEndings, yet
    /// none of them is a verb. "дела" and "школа" are nouns, and "если" and "или" are conjunctions.
    /// Other non-verbs with those endings fit this list.
    /// </summary>
    private static readonly HashSet<string> NotPast = new() { "дела", "села", "сила", "школа", "пчела", "скала", "стрела", "смола", "акула", "игла", "мгла", "если", "или", "ежели" };

    /// <summary>
    /// Entries are whole tokens, including the hyphenated "из-за" and "из-под". If these are split
    /// at the hyphen, "из" and "за" are each still entries on their own.
    /// </summary>
    internal static readonly HashSet<string> Prepositions = W(
        "в во на с со к ко у о об обо по за до от из без для через под над при про перед между после вместо кроме около\nвозле среди вокруг из-за из-под");

    // Subject words for the request check: who acts, and what the act is.
    private static readonly HashSet<string> SubjectPronouns = W("я ты он она оно мы вы они это все кто что который которая которое которые никто ничто");

    // Words adjacent to a verb that say where or when it happened. Deliberately
    // not temporal nouns such as "утро" or "день" ("дня" is also how past
    // "days" sounds) and not modal words that lead into a request, which are
    // evidence of a command rather than against it.
    // Without this "мы видим, что вчера еще был там" lost its comma.
    private static readonly HashSet<string> ClauseAdverbs = W(
        "здесь тут там где куда откуда вдруг снова опять вновь потом затем сначала сперва теперь сейчас уже еще уж тоже\nтакже вот ведь же ну и а но да наконец сразу зато иногда всегда часто вчера сегодня завтра недавно давно тогда\nвидимо наверное кажется похоже снизу сверху справа слева сзади впереди ниже выше раньше позже дальше рядом внизу\nвверху порой скорей домой вообще почти лишь только");

    // Modifier endings, covering only what an adjective cannot be. The stem
    // still has to be long enough, which is what keeps "дома" a noun.
    private static readonly string[] ModifierEndings = { "ого", "его", "ому", "ему", "ой", "ей", "ую", "юю", "ая", "яя", "ых", "их", "ые", "ие", "ый", "ий" };

    // "рад быть там" and "ему предстоит" introduce nothing.
    internal static readonly HashSet<string> PersonalPronouns = new() { "я", "ты", "он", "она", "оно", "мы", "вы", "они", "мне", "тебе", "ему", "ей", "нам", "вам", "им" };

    // Words that open a clause commenting on what follows: "казалось, он ушел".
    // Without this the widened rule reads "тебе казалось, что ..." as a command
    // to "казать" something.
    private static readonly HashSet<string> RemarkWords = W(
        "кажется казалось думаю думаешь думает думал думала считаю считаешь полагаю наверное видимо похоже вижу видишь видит\nвидно видел видела заметил заметила знаю помню по-моему");

    // Time-sense words that govern a number: a trial period, notice, a grace or
    // waiting period; instalments as a billing cycle; an incubation or rotation
    // interval. "trial period of 90 days" reads wrong as numbered days.
    // Names of things a duration is stated about. "Small victorian for age
    // twelve and up" is a piece of furniture, and "period of 20" is a drama.
    private static readonly HashSet<string> PeriodBefore = W(
        "trial grace waiting billing notice probation transition time cooling rotation reporting payment accounting incubation\nholiday school summer winter spring autumn fall initial introductory free warranty study review test testing\nevaluation exam victorian edwardian georgian elizabethan regency classical baroque renaissance colonial medieval\nmodern historical prehistoric jurassic cretaceous triassic soviet imperial roman same given whole entire long short\nbrief extended specific certain fixed limited sample");
    /// <summary>
    /// These words follow "period" when it names a span or a style rather than the mark: "period
    /// ends", "period drama", "period pains", "period furniture".
    /// </summary>
    private static readonly HashSet<string> PeriodAfter = W(
        "expired expires expire expiring ends ended ending begins began begin starts started start lasts lasted last\narchitecture drama dramas piece pieces costume costumes pain pains cramps furniture style styles film films property\nproperties home homes features detail details covered covers runs ran tracker");

    // Spoken numbers.
    internal static readonly HashSet<string> NumberWords = W(
        "ноль нуль один одна одно два две три четыре пять шесть семь восемь девять десять одиннадцать двенадцать тринадцать\nчетырнадцать пятнадцать шестнадцать семнадцать восемнадцать девятнадцать двадцать тридцать сорок пятьдесят\nшестьдесят семьдесят восемьдесят девяносто сто двести триста четыреста пятьсот шестьсот семьсот восемьсот девятьсот\nzero one two three four five six seven eight nine ten eleven twelve thirteen fourteen fifteen sixteen seventeen\neighteen nineteen twenty thirty forty fifty sixty seventy eighty ninety hundred");

    private static readonly HashSet<string> RequestTail = W(
        "пожалуйста ладно хорошо окей ок ага да спасибо потом затем и а или если когда чтобы раз тоже сейчас сразу срочно плиз\nplease okay ok thanks thank then and or if when so too now asap also alright right");

    // Words that introduce an utterance, so a preceding word is the operand.
    private static readonly HashSet<string> BareBefore = W(
        "потом затем теперь тогда сначала сразу сейчас еще также тоже давай ты вы я мы он она они лучше then so now also\nfirst next later i we they i'll we'll you'll they'll he'll she'll it'll i'd we'd you'd let's");

    private static readonly HashSet<string> BareStops = W(
        "если когда пока поскольку чтобы чтоб едва хотя ежели коли кто кого кому который которая которое которые которых\nif when whenever unless once while because although though whether who whom whoever\nсказал сказала сказали сказано скажи скажите говорит говорил говорила говорили спросил спросила спросили написал\nнаписала написали написано ответил ответила просил просила просили попросил попросила попросили say says said\ntold texted wrote asked replied answered\nоставь оставьте оставить трогай трогайте подчеркни подчеркните подчеркнуть обведи обведите обвести отметь отметьте\nотметить пометь пометьте выдели выделите выделить подпиши подпишите сохрани сохраните вычеркни вычеркните сотри\nсотрите закрась закрасьте keep keeps underline circle highlight mark tick strike erase cross bold\nплюс плюсик минус галочку галочка галочкой галочки крестик крестиком оценку пятерку четверку тройку двойку единицу\ncheckmark checkmarks card cards lottery record records vinyl turntable");

    // Words that open a relative or indirect question, so a comma stays out:
    // "рассказал, что...", "берёт, что..".
    private static readonly HashSet<string> Relatives = new() { "что", "где", "куда", "откуда", "чем", "which", "where", "that" };

    private static readonly HashSet<string> BareStopsFirst = W("как раз после перед прежде since as after before until till");
    /// <summary>
    /// English auxiliaries and wh-words that open a question, as in "do you" or "where is".
    /// </summary>
    private static readonly HashSet<string> EnQuestionStarts = W("do does did should will would can could shall may might must is are was were am where why how what who which");
    /// <summary>
    /// These are plural nouns without a final "s", which a check for a trailing "s" would not
    /// catch.
    /// </summary>
    private static readonly HashSet<string> EnPlurals = new() { "people", "children", "men", "women", "folk", "police", "staff" };

    // Stems of words that spell a count of a matched container: "строк" covers
    // "строка", "строки", "строкам", "строк". Matched after lower-casing.
    private static readonly string[] DocStems =
    {
        "строк", "строчк", "страниц", "абзац", "пункт", "задани", "задач", "упражнени", "параграф",
        "столбц", "столбец", "колонк", "ячейк", "клетк", "таблиц", "слайд", "тетрад", "список", "списк",
        "вариант", "вопрос", "раздел", "отрез"
    };
    // Words that always belong to a numbered container, even with no number near.
    private static readonly HashSet<string> DocWords = W(
        "графа графе графу графы графой лист листе листа листу листке шаг шаге шага шагу глава главе главу главы главой ряд\nряду ряда пример примере примера примеру\nline lines page pages paragraph paragraphs item items row rows column columns cell cells exercise exercises section\nsections chapter chapters slide slides step steps box boxes entry entries blank blanks sentence sentences question\nquestions");

    // Openers of a "from X to Y" range.
    private static readonly HashSet<string> RangeOpeners = new() { "от", "с", "со", "from", "between" };
    /// <summary>
    /// Every entry also appears in RequestTail.
    /// </summary>
    private static readonly HashSet<string> TailCourtesy = new() { "хорошо", "ладно", "ок", "окей", "пожалуйста", "спасибо", "please", "okay", "ok", "thanks", "alright" };

    private static readonly HashSet<string> TailClauses = new() { "если", "когда", "как", "пока", "чтобы", "потому", "if", "when", "once", "because", "unless", "while" };

    private static readonly HashSet<string> EnPrepositions = W("at on in to for from by with until till before after around about under over into onto near via per between");

    // Quotation marks, across recognised registers.
    private static readonly HashSet<string> QuoteMarks =
        new() { "«", "»", "“", "”", "„", "\"", "'", "‘", "’" };

    // --- Numbers that name a time --------------------------------------

    // Words around a number that make it a time.
    private static readonly HashSet<string> TimeWords = W(
        "полдень полдня полудня полночь полуночи утра утром дня днем вечера вечером ночи ночью час часа часов минут минуты\nминуту секунд секунды обед обеда обеду ужин ужина ужину завтрака одного одной одному двух двум трех трем четырех\nчетырем пяти шести семи восьми девяти десяти одиннадцати двенадцати пятнадцати двадцати тридцати сорока пятидесяти\nста третий третьего третьему третьем третья третью третье третьи третьих двоих троих четверых пятерых шестерых\nсемерых восьмерых\nnoon midnight morning afternoon evening night am pm o'clock first second third fourth fifth sixth seventh eighth\nninth tenth eleventh twelfth");

    private static readonly HashSet<string> DayWords = W(
        "сегодня завтра послезавтра понедельник понедельника понедельнику вторник вторника вторнику среда среду среды среде\nчетверг четверга четвергу пятница пятницу пятницы пятнице суббота субботу субботы субботе воскресенье воскресенья\nвоскресенью январь января январе февраль февраля феврале март марта марте апрель апреля апреле май мая мае июнь июня\nиюне июль июля июле август августа августе сентябрь сентября сентябре октябрь октября октябре ноябрь ноября ноябре\nдекабрь декабря декабре\ntoday tonight tomorrow yesterday monday tuesday wednesday thursday friday saturday sunday january february april\njune july august september october november december");

    // Stems of ordinal numbers.
    private static readonly string[] OrdinalStems =
    {
        "перв", "втор", "четверт", "пят", "шест", "седьм", "восьм", "девят", "десят", "одиннадцат", "двенадцат", "двадцат", "тридцат"
    };

    /// <summary>
    /// These are paired with OrdinalStems: "перв" + "ый" gives "первый", and "пят" + "ом" gives
    /// "пятом". Third has no stem there. Its forms ("третий", "третьего", ...) are listed whole in
    /// TimeWords and MoreNumerals.
    /// </summary>
    private static readonly HashSet<string> OrdinalEndings = new() { "ый", "ой", "ий", "ого", "ому", "ом", "ая", "ую", "ое", "ые", "ых", "ым", "ыми" };
    /// <summary>
    /// MovingTails holds these same words without "часов" and "часа". DayParts holds the same eight
    /// Russian words plus English day-part nouns. An edit to one of the three lists needs weighing
    /// against the other two.
    /// </summary>
    private static readonly HashSet<string> TimeQualifiers = new() { "утра", "вечера", "дня", "ночи", "утром", "вечером", "днем", "ночью", "часов", "часа", "am", "pm", "o'clock" };

    private static readonly HashSet<string> RestartStop = W(
        "я ты он она оно мы вы они это этот эта эти то тот та те там тут здесь так все весь вся вот его ее их мне меня тебе\nтебя нам нас вам вас им ему ей кто что где когда как\ni we you he she it they the this that these those there here a an my our your his her its their me us him them\nwhat who when where how");

    // Single word negations.
    internal static readonly HashSet<string> Negations = W(
        "не ни нет нельзя ничего никто никому никого никогда нигде\nnot no never nothing none don't doesn't didn't isn't aren't wasn't weren't won't can't");
    /// <summary>
    /// The full case forms of что, кто, какой, чей, сколько, который, этот and тот are listed one
    /// by one, since a set matches whole strings only.
    /// </summary>
    private static readonly HashSet<string> VotPointers = W(
        "что чего чему чем кто кого кому кем ком какой какая какое какие какого какому каким каком какую каких какими чей\nчья чье чьи чьего чьему чьим чьем чью чьих чьими сколько скольких скольким который которая которое которые\nкоторого которой которому которым котором которую которых которыми это этот эта эти этого этому этим этом эту этой\nэтих этими тот та то те того тому тем том ту той тех теми");

    // Short past forms the suffix list misses.
    private static readonly HashSet<string> PastIrregular = W("нес принес унес внес занес вез привез увез мог смог помог лег пек испек спас тряс рос вырос шел");
    /// <summary>
    /// This differs from VerbSuffixes. It drops the one-letter "у" and "ю" and short endings such
    /// as "ит", "ем" and "им", which also end many nouns and adjectives. It adds the second-person
    /// "ешь" and "ишь".
    /// </summary>
    private static readonly string[] VerbEndings = { "ла", "ло", "ли", "лся", "лась", "лось", "лись", "ть", "ться", "чь", "ает", "яет", "ует", "еет", "ют", "ят", "ется", "ится", "утся", "ются", "ятся", "ешь", "ишь", "ете" };
    private static readonly HashSet<string> Predicatives = W("готов готова готово готовы нужно надо можно пора нельзя жаль видно слышно есть нет");
    // Subjects a finite verb can stand under.
    private static readonly HashSet<string> Narrators = new() { "я", "мы", "он", "она", "они" };

    // Conjunctions enumerations join with. "а"/"но" are excluded because they
    // also mark contrast, which carries sense (rule 15).
    private static readonly HashSet<string> ListCoordinators = new() { "и", "или", "либо", "да" };

    // Interrogatives. These name a question the list answers, so the comma an
    // enumeration closes with has to stand (rule 17).
    private static readonly HashSet<string> QuestionWords = W(
        "почему зачем отчего как где куда откуда когда кто что сколько чей чья чье чьи какой какая какое какие");

    private static readonly HashSet<string> EnAnswers = new()
    {
        "yes", "yeah", "yep", "yup", "no", "nope", "nah", "well", "okay", "ok", "sure", "right", "maybe", "perhaps",
        "exactly", "totally", "absolutely", "true"
    };

    private static readonly HashSet<string> EnHedgeClosers = new() { "but", "and", "or", "so", "yet", "nor", "though", "although", "because", "maybe", "perhaps", "i" };
    private static readonly HashSet<string> EnOpenWords = W("is are was were am be been being has have had do does did will would can could should must may might shall i we\nyou they he she it there this that");

    // English clitics the recognizer leaves attached.
    private static readonly string[] EnContractions =
        { "'s", "'re", "'m", "'ve", "'d", "'ll", "’s", "’re", "’m", "’ve", "’d", "’ll" };
    /// <summary>
    /// Contractions appear here only with a straight apostrophe ("i'm", "let's"), while
    /// EnContractions also lists the curly "’". A token written with a curly apostrophe does not
    /// equal these entries.
    /// </summary>
    private static readonly HashSet<string> DanglingVerbs = W(
        "хочу хочешь хочет хотим хотите хотят хотел хотела хотели могу можешь может можем можете могут мог могла могли\nбуду будешь будет будем будете будут был была было были должен должна должно должны надо нужно можно нельзя\nсобираюсь собирался собиралась собирались начал начала начали стал стала стали\nis are was were am be been will would can could should must may might do does did have has had want wanted need\nneeded going gonna wanna trying try i'm i'll i'd we're we'll you're it's let's");
    private static readonly HashSet<string> ReplyWords = W("too also more again back as well either neither тоже также сильнее больше еще снова опять взаимно");
    /// <summary>
    /// Keys are whole phrases, lower case, with one space between words; "sorry i mean" holds three
    /// words. A lookup has to build its key the same way, because the default string comparer is
    /// ordinal and case-sensitive.
    /// </summary>
    internal static readonly HashSet<string> StrongPairs = new() { "ой нет", "no wait", "sorry i mean" };
    /// <summary>
    /// Every entry also appears in DayWords.
    /// </summary>
    private static readonly HashSet<string> Weekdays = W("понедельник понедельника понедельнику вторник вторника вторнику среда среду среды среде четверг четверга четвергу\nпятница пятницу пятницы пятнице суббота субботу субботы субботе воскресенье воскресенья воскресенью monday tuesday\nwednesday thursday friday saturday sunday");
    private static readonly HashSet<string> RelativeDays = new() { "сегодня", "завтра", "послезавтра", "вчера", "позавчера", "today", "tonight", "tomorrow", "yesterday" };
    /// <summary>
    /// Every entry also appears in DayWords.
    /// </summary>
    private static readonly HashSet<string> Months = W("январь января январе февраль февраля феврале март марта марте апрель апреля апреле май мая мае июнь июня июне июль\nиюля июле август августа августе сентябрь сентября сентябре октябрь октября октябре ноябрь ноября ноябре декабрь\nдекабря декабре january february april june july august september october november december");

    // Day parts that complete a number already said: "девять вечера" is nine in
    // the evening, not nine of something. After them a noun is the object of
    // their own, so the number keeps it.
    private static readonly HashSet<string> DayParts = new() { "утра", "вечера", "дня", "ночи", "утром", "вечером", "днем", "ночью", "am", "pm", "morning", "afternoon", "evening", "night" };

    // Numerals, cardinal and oblique, that still save a comma when they repeat:
    // "и за два дома, и за три" must not lose its comma over "три".
    private static readonly HashSet<string> MoreNumerals = W(
        "одного одной одному двух двум трех трем четырех четырем пяти шести семи восьми девяти десяти одиннадцати\nдвенадцати пятнадцати двадцати тридцати сорока пятидесяти ста двоих троих четверых пятерых шестерых семерых\nвосьмерых третий третьего третьему третьем третья третью третье третьи третьих полдень полночь полудня полуночи\nnoon midnight first second third fourth fifth sixth seventh eighth ninth tenth eleventh twelfth");

    // What can follow a time before a matched container word, as in
    // "девять утра строка": keep such a time apart from unrelated numbers so
    // the run stops where the tail ends.
    private static readonly HashSet<string> MovingTails = new() { "утра", "вечера", "дня", "ночи", "утром", "вечером", "днем", "ночью", "am", "pm", "o'clock" };

    private static readonly HashSet<string> TimeAdverbs = W(
        "летом зимой весной осенью давно недавно рано поздно сначала потом сейчас теперь тогда скоро часто иногда всегда\nникогда домой today tonight tomorrow yesterday now then later soon early late ago always often sometimes never\nusually");
    /// <summary>
    /// "его", "ее" and "их" are both possessives and object pronouns. "него", "ней" and the like
    /// are the forms used after a preposition.
    /// </summary>
    private static readonly HashSet<string> BackReferences = new() { "его", "ее", "их", "него", "нее", "нему", "ней", "нем", "ним", "них", "нею", "its", "his", "their", "theirs" };
    private static readonly HashSet<string> Frames = W(
        "mondays tuesdays wednesdays thursdays fridays saturdays sundays weekends weekdays понедельникам вторникам средам\nчетвергам пятницам субботам воскресеньям выходным выходные будням будни winter summer spring autumn зимой летом\nвесной осенью\nnew новый новая новое новые новой новому новым новую новых after после");
    private static readonly HashSet<string> FrameWords = W(
        "officially usually normally technically formally nominally supposedly theoretically originally initially generally\ntypically thought believed assumed expected guessed planned обычно официально формально номинально теоретически\nизначально думал думала думали считал считала считали полагал полагала ожидал ожидала ожидали планировал планировала\nпланировали казалось");
    private static readonly HashSet<string> ConditionLeads = W("если когда хотя раз пока ежели коли что чтобы будто как где if when unless although though once while because\nwhether");
    private static readonly HashSet<string> ReportLeads = W(
        "сказал сказала сказали ответил ответила ответили спросил спросила спросили написал написала написали говорит говорил\nговорила говорили отвечает said says answered replied asked told wrote");
    private static readonly HashSet<string> Copulas = new() { "был", "была", "было", "стал", "стала", "стало", "оказался", "оказалась", "оказалось" };

    // English verbs a request opens with.
    private static readonly HashSet<string> RequestVerbs = W(
        "call ask tell send email text ping message invite meet thank remind page phone ring visit pay book add cc forward\nshow give bring hire introduce notify inform contact");

    private static readonly HashSet<string> AnswerWords = new() { "да", "нет", "ага", "угу", "ок", "окей", "ладно", "yes", "no", "yeah", "yep", "nope", "ok", "okay", "sure" };

    /// <summary>
    /// Unlike ListCoordinators, this set includes "а", the particle "ли", and English "nor" and
    /// "plus", and it leaves out "да".
    /// </summary>
    private static readonly HashSet<string> Coordinators = new() { "и", "или", "либо", "ли", "а", "and", "or", "nor", "plus" };

    // Whether the words consist of the pattern's words in order, each repeated
    // at least its minimum number of times, with nothing left over.
    private static bool MatchesRuns((string, int)[] pattern, ref MatchedWords state)
    {
        // Worked example: pattern (("да",1),("нет",0)) against "да да нет" takes two "да", then
        // one "нет", and ends at index 3 of 3, so it returns true. Against "нет" alone it finds
        // zero "да" and returns false.
        int index = 0;
        foreach (var (word, min) in pattern)
        {
            int n = 0;
            // The inner loop takes every consecutive copy of the current word, so two pattern
            // entries with the same word in a row never share a run: the first takes all copies,
            // the second sees none and fails if its minimum is above zero. String == is ordinal
            // and case-sensitive, so the words must already be in the same case as the pattern.
            while (index < state.Words.Length && state.Words[index] == word)
            {
                index++;
                n++;
            }
            // A minimum of zero makes a word optional, and a negative minimum acts the same. There
            // is no upper bound on repeats.
            if (n < min)
            {
                return false;
            }
        }
        // Words left after the last pattern entry fail the match. An empty pattern matches only
        // empty input. Empty input matches only when every minimum is zero or less.
        return index == state.Words.Length;
    }

    // --- Placement helpers ---------------------------------------------

    // A sentence-ending punctuation level, used to keep a `,` or `.` from
    // stacking with another close.
    internal static int Strength(in Token token)
    {
        string key = token.Key;
        if (key == "?" || key == "!")
        {
            // Ranks run "?"/"!" 4, ellipsis 3, "."/".." 2, ":"/";" 1. A caller comparing two
            // tokens sees "?" above "." above ";".
            return 4;
        }
        // The ellipsis flag is tested before the key, so a token with that flag ranks 3 even when
        // its key is "." or "..". "?" and "!" are tested first and rank 4 whatever the flag says.
        if (token.IsEllipsis)
        {
            return 3;
        }
        if (key == "." || key == "..")
        {
            return 2;
        }
        if (key == ":" || key == ";")
        {
            return 1;
        }
        // Commas, brackets, quotes and words all return 0, the same rank as no punctuation.
        return 0;
    }

    /// <summary>
    /// The index is used as given, so callers must keep it inside the bounds of t.
    /// </summary>
    private bool AppliesAt(int index) => Applies(in t[index]);
}
