/*
 * Answers whether a word is one of a fixed set of common Russian or English words. Each word list
 * is a single space-separated string that is split once into a hash set. Contains passes its input
 * through Chars.Lower and hands it to ContainsLowercase, which tries the English set, then the
 * Russian set, and finally the Russian set again with every ё written as е.
 */
namespace Selnerex.Core.Text;

// Common words of Russian and English, looked up in lower case. A Russian
// word written with "ё" is also found when the list spells it with "е".
internal static class FrequentWords
{
    /// <summary>
    /// Spaces and newlines both separate words here, so the line breaks only lay out the literal,
    /// and a word listed twice becomes one set entry.
    /// </summary>
    internal const string RuWords =
        "и в во не на я с со что а по это она он оно они мы вы ты к ко но как из у за от до о об обо для же все всё весь вся\n" +
        "всю всех всем всеми так его ее её их им ими ему ей ею ней нем нём ним них нему него нею мне меня мной мною тебе тебя\n" +
        "тобой нам нас нами вам вас вами себя себе собой сам сама само сами самого самой бы ли ни то тот та те тех тем том ту\n" +
        "той того этот эта эти этих этим этом эту этой этого который которая которое которые которого которой котором\n" +
        "которому которую которых которым кто кого кому кем ком чего чему чем чём какой какая какое какие какого каком какую\n" +
        "таких такой такая такое такие только ещё еще уже вот вон тут там здесь туда сюда где куда откуда когда тогда потом\n" +
        "теперь сейчас всегда никогда иногда очень просто даже лишь почти совсем вообще конечно может могу можешь можем могут\n" +
        "мог могла могли можно нельзя надо нужно нужен нужна хорошо плохо много мало больше меньше один одна одно одни два\n" +
        "две три раз да нет ну ведь вдруг разве либо или если чтобы потому поэтому хотя пока после перед через между без про\n" +
        "при над под около кроме вместо тоже также был была было были есть быть будет будут буду будем будешь стал стала\n" +
        "стало стали стать сказал сказала сказать говорю говорит знаю знать думаю хочу хочет хотел хотела делать сделать\n" +
        "сделал давай давайте спасибо пожалуйста привет ладно окей год день время человек дело сегодня завтра вчера ничего\n" +
        "что-то кто-то как-то где-то свой своя свое своё свои свою своего своей мой моя мое моё мои мою моего моей наш наша\n" +
        "наше наши нашего нашей ваш ваша ваше ваши твой твоя твое твоё твои чтоб будто словно зато однако итак значит\n" +
        "наверное сразу снова опять тоже всего чуть лучше хуже давно скоро";

    /// <summary>
    /// Contractions are stored with the straight apostrophe, so a word matches them only if it uses
    /// that same character.
    /// </summary>
    internal const string EnWords =
        "the be to of and a an in that have i it for not on with he as you do at this but his by from they we say her she or\n" +
        "will my one all would there their what so up out if about who get which go me when make can like time no just him\n" +
        "know take people into year your good some could them see other than then now look only come its over think also back\n" +
        "after use two how our work first well way even new want because any these give day most us is are was were been\n" +
        "being am has had having does did done doing said says got made went gone should may might must shall yes yeah ok\n" +
        "okay hi hello thanks thank please here where why very really too much many more less still again never always\n" +
        "sometimes often maybe sure right oh let let's i'm it's don't can't isn't didn't won't that's there's i'll you're\n" +
        "we're they're i've those each every both few own same such off down between through during before under around\n" +
        "without within while until though although since yet nor either neither whether whose whom myself yourself himself\n" +
        "herself itself ourselves themselves mine yours hers ours theirs today tomorrow yesterday thing things something\n" +
        "nothing anything everything someone anyone everyone nobody";

    public static bool Contains(string word) => ContainsLowercase(Chars.Lower(word));

    /// <summary>
    /// Expects input already in lower case, because the sets compare strings exactly: "The" misses
    /// here, while Contains passes it through Chars.Lower first.
    /// </summary>
    public static bool ContainsLowercase(string word)
    {
        if (En.Contains(word) || Ru.Contains(word))
            return true;
        // The retry applies only to the Russian set and only when ё occurs, and every ё is
        // replaced, so "её" is looked up again as "ее".
        return word.Contains('ё') && Ru.Contains(word.Replace("ё", "е"));
    }

    /// <summary>
    /// Built once, at type initialization; RemoveEmptyEntries drops the empty pieces that a newline
    /// next to a space would otherwise add.
    /// </summary>
    internal static readonly HashSet<string> Ru =
        new(RuWords.Split([' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Split the same way as the Russian set; the default string comparer is ordinal and
    /// case-sensitive, which is why ContainsLowercase needs lowercase input.
    /// </summary>
    internal static readonly HashSet<string> En =
        new(EnWords.Split([' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries));
}
