/*
 * Turns single characters and text runs into Turkish spoken forms, and splits text into sentences
 * for speech. CharName tries named whitespace, ASCII digits, letters lowered with Tr, Symbols,
 * then other whitespace, and falls back to the character itself. Normalize replaces each symbol
 * whose minimum level the chosen PunctuationLevel reaches, or whose minimum is None, with its
 * spoken name, and CollapseSpaces tidies the padding. SplitSentences yields pieces with their
 * ending mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Fener.Core;

namespace Fener.Speech;

/// <summary>Türkçe yazı → seslendirme için karakter/noktalama okuma sözlüğü.</summary>
public static class TurkishText
{
    /// <summary>
    /// Turkish casing differs from invariant casing for i: 'I' lowers to 'ı' and 'i' uppers to 'İ',
    /// so CharName, ToUpperTr and ToLowerTr all pass this culture.
    /// </summary>
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Keys are lowercase only; CharName lowers its input with Tr first, so 'Ğ' finds 'ğ', 'I'
    /// finds 'ı' and 'İ' finds 'i'.
    /// </summary>
    private static readonly Dictionary<char, string> LetterNames = new()
    {
        ['a'] = "a", ['b'] = "be", ['c'] = "ce", ['ç'] = "çe", ['d'] = "de", ['e'] = "e", ['f'] = "fe",
        ['g'] = "ge", ['ğ'] = "yumuşak ge", ['h'] = "he", ['ı'] = "ı", ['i'] = "i", ['j'] = "je",
        ['k'] = "ke", ['l'] = "le", ['m'] = "me", ['n'] = "ne", ['o'] = "o", ['ö'] = "ö", ['p'] = "pe",
        ['r'] = "re", ['s'] = "se", ['ş'] = "şe", ['t'] = "te", ['u'] = "u", ['ü'] = "ü", ['v'] = "ve",
        ['y'] = "ye", ['z'] = "ze", ['q'] = "kü", ['w'] = "çift ve", ['x'] = "iks",
        ['â'] = "uzun a", ['î'] = "uzun i", ['û'] = "uzun u",
    };

    /// <summary>
    /// Indexed by c - '0', so index 0 to 9 matches the ASCII digits '0' to '9'.
    /// </summary>
    private static readonly string[] Digits = { "sıfır", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };

    /// <summary>Karakter → (konuşma adı, en düşük noktalama seviyesi). None: seviyeden bağımsız her zaman seslendir.</summary>
    private static readonly Dictionary<char, (string Name, PunctuationLevel Min)> Symbols = new()
    {
        ['.'] = ("nokta", PunctuationLevel.Most), [','] = ("virgül", PunctuationLevel.Most), [';'] = ("noktalı virgül", PunctuationLevel.Most),
        [':'] = ("iki nokta", PunctuationLevel.Most), ['?'] = ("soru işareti", PunctuationLevel.All), ['!'] = ("ünlem", PunctuationLevel.All),
        ['"'] = ("tırnak", PunctuationLevel.Most), ['\''] = ("kesme işareti", PunctuationLevel.All), ['’'] = ("kesme işareti", PunctuationLevel.All),
        ['“'] = ("tırnak aç", PunctuationLevel.Most), ['”'] = ("tırnak kapa", PunctuationLevel.Most),
        ['('] = ("parantez aç", PunctuationLevel.Most), [')'] = ("parantez kapa", PunctuationLevel.Most),
        ['['] = ("köşeli parantez aç", PunctuationLevel.Some), [']'] = ("köşeli parantez kapa", PunctuationLevel.Some),
        ['{'] = ("süslü parantez aç", PunctuationLevel.Some), ['}'] = ("süslü parantez kapa", PunctuationLevel.Some),
        ['-'] = ("tire", PunctuationLevel.Most), ['–'] = ("kısa çizgi", PunctuationLevel.Most), ['—'] = ("uzun çizgi", PunctuationLevel.Most),
        ['_'] = ("alt çizgi", PunctuationLevel.Some), ['/'] = ("bölü", PunctuationLevel.Some), ['\\'] = ("ters bölü", PunctuationLevel.Some),
        ['@'] = ("et", PunctuationLevel.Some), ['#'] = ("diyez", PunctuationLevel.Some), ['$'] = ("dolar", PunctuationLevel.None),
        ['%'] = ("yüzde", PunctuationLevel.None), ['&'] = ("ve işareti", PunctuationLevel.Some), ['*'] = ("yıldız", PunctuationLevel.Some),
        ['+'] = ("artı", PunctuationLevel.Some), ['='] = ("eşittir", PunctuationLevel.Some), ['<'] = ("küçüktür", PunctuationLevel.Some),
        ['>'] = ("büyüktür", PunctuationLevel.Some), ['|'] = ("dikey çizgi", PunctuationLevel.Some), ['~'] = ("tilda", PunctuationLevel.Some),
        ['^'] = ("şapka", PunctuationLevel.Some), ['`'] = ("ters tırnak", PunctuationLevel.Most), ['€'] = ("avro", PunctuationLevel.None),
        ['₺'] = ("lira", PunctuationLevel.None), ['£'] = ("sterlin", PunctuationLevel.None), ['•'] = ("madde", PunctuationLevel.Some),
        ['…'] = ("üç nokta", PunctuationLevel.Most), ['§'] = ("paragraf", PunctuationLevel.Some), ['°'] = ("derece", PunctuationLevel.None),
        ['©'] = ("telif", PunctuationLevel.Some),
    };

    public static bool IsUpper(char c) => char.IsLetter(c) && char.IsUpper(c);

    /// <summary>İmleç altındaki tek karakterin Türkçe okunuşu. Büyükse isCapital=true; boşluklar da okunur.</summary>
    public static string CharName(char c, out bool isCapital)
    {
        // Set before any return; IsUpper needs a letter, so it is false for whitespace, digits and
        // symbols.
        isCapital = IsUpper(c);
        switch (c)
        {
            case ' ': return "boşluk";
            case '\u00A0': return "bölünmez boşluk";
            case '\t': return "sekme";
            case '\n' or '\r': return "boş";
        }

        // char.IsDigit is also true for non-ASCII decimal digits, which all lie above '9'; the c
        // <= '9' test keeps the Digits index in 0..9, and other digits end at the last return.
        if (char.IsDigit(c) && c <= '9') return Digits[c - '0'];

        // Example: 'Ç' lowers to 'ç' and returns "çe" with isCapital true; letters missing from
        // LetterNames go on to the symbol and whitespace checks.
        var lower = char.ToLower(c, Tr);
        if (LetterNames.TryGetValue(lower, out var ln)) return ln;
        // Looked up with the original character, and Min is ignored here, so a single symbol is
        // always named whatever the level.
        if (Symbols.TryGetValue(c, out var sym)) return sym.Name;

        // diğer boşluk karakterleri
        if (char.IsWhiteSpace(c)) return "boşluk";

        return c.ToString();
    }

    /// <summary>Seçili metin parçası için normalizasyon: seviyeye göre noktalamayı Türkçe söyle, geri kalanı olduğu gibi bırak.</summary>
    public static string Normalize(string text, PunctuationLevel level)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length + 16);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            // Geçerli noktalama işareti olarak sayılan karakterler: kelimelerin arasına boşluk koy ve ismini ekle
            if (Symbols.TryGetValue(c, out var sym) && level >= sym.Min && sym.Min != PunctuationLevel.None)
            {
                // 1.25 veya 10:30 tarzı noktalamayı bozma
                if ((c is '.' or ',' or ':' or '/') && i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]))
                {
                    // Between two digits, '.', ',', ':' and '/' stay as written, so "1.25" and
                    // "10:30" are not broken up by spoken names.
                    sb.Append(c);
                    continue;
                }

                // The spaces keep the name apart from neighbouring words; CollapseSpaces removes
                // the doubles. Example at a level at or above Most: "Merhaba, dünya." becomes
                // "Merhaba virgül , dünya nokta .".
                sb.Append(' ').Append(sym.Name).Append(' ');

                // Kelime sonundaki cümle noktalamasında işaretin kendisini de bırak
                var isEndPunct = c is '.' or '!' or '?' or ',' or ';' or ':';
                // A sentence mark at the end of the text or before whitespace is written again
                // after its name; a mark inside a word, such as the '.' in "a.b", gets only its
                // name.
                if (isEndPunct && (i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1])))
                    sb.Append(c).Append(' ');
                
                continue;
            }

            // Reached when the symbol is unknown, its Min is None, or the level is below its Min.
            // Min None symbols are named at every level, e.g. "%50" gives "yüzde 50"; a known
            // symbol below the level is copied unchanged by the Append below.
            if (Symbols.TryGetValue(c, out sym) && sym.Min == PunctuationLevel.None)
            {
                // Seviyesi "None" olan semboller her zaman seslendirilir
                sb.Append(' ').Append(sym.Name).Append(' ');
                continue;
            }

            sb.Append(c);
        }
        return CollapseSpaces(sb.ToString());
    }

    /// <summary>Fazla boşlukları teke indirir, kenarları kırpar.</summary>
    private static string CollapseSpaces(string s)
    {
        var sb = new StringBuilder(s.Length);
        var space = false;
        foreach (var c in s)
        {
            // Every whitespace run, tabs and newlines included, becomes one space; the sb.Length
            // check drops a leading run and Trim a trailing one. Example: " a\t\n b " gives "a b".
            if (char.IsWhiteSpace(c)) { if (!space && sb.Length > 0) sb.Append(' '); space = true; }
            else { sb.Append(c); space = false; }
        }
        return sb.ToString().Trim();
    }

    /// <summary>(cümle, cümleyi-bitiren-noktalama). Sonda noktalamasız kalan parça '\0' ile döner.</summary>
    public static IEnumerable<(string Text, char Punct)> SplitSentences(string text)
    {
        // Null, empty or all-whitespace text yields nothing; as an iterator, splitting happens
        // only while the caller enumerates.
        if (string.IsNullOrWhiteSpace(text)) yield break;
        var sb = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '.' or '!' or '?' or ':' or ';' or '\n')
            {
                // 12:45 / 3.14 gibi verilerde nokta ve iki nokta cümle sonu sayılmaz
                var isTimeOrNum = c is '.' or ':' && i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1]);
                // A mark ends a sentence only at the end of text or before whitespace, while '\n'
                // always does and is reported as '.'. Example: "Saat 12:45. Tamam!" yields ("Saat
                // 12:45", '.') and ("Tamam", '!').
                var atBoundary = i + 1 >= text.Length || char.IsWhiteSpace(text[i + 1]);
                if (!isTimeOrNum && (atBoundary || c == '\n'))
                {
                    var s = sb.ToString().Trim();
                    if (s.Length > 0) yield return (s, c == '\n' ? '.' : c);
                    sb.Clear();
                    continue;
                }
            }
            sb.Append(c);

            // Çok uzun cümleler 120 karakterden sonra ilk virgülde bölünür.
            if (c == ',' && sb.Length > 120)
            {
                // The comma just appended is cut off and returned as Punct; since the check
                // follows every append, the cut comes at the first comma once the buffer passes
                // 120 characters.
                var s = sb.ToString(0, sb.Length - 1).Trim();
                if (s.Length > 0) yield return (s, ',');
                sb.Clear();
            }
        }
        var last = sb.ToString().Trim();
        if (last.Length > 0) yield return (last, '\0');
    }

    /// <summary>
    /// Example: ToUpperTr("istanbul") gives "İSTANBUL", not "ISTANBUL".
    /// </summary>
    public static string ToUpperTr(string s) => s.ToUpper(Tr);
    public static string ToLowerTr(string s) => s.ToLower(Tr);
}
