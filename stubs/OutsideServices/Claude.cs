// Part of the outside services stand-in: stands for Claude's Messages API as
// ClaudeTranslationProvider calls it (AIProviders:Claude:BaseUrl = http://127.0.0.1:<port>/claude/v1/).
// POST v1/messages with the headers x-api-key and anthropic-version. The key it accepts is the text
// of claude/api-key.txt in the data folder, written as "standin-claude-key" when missing; a missing
// or other key gets 401 authentication_error. The answer is computed from the prompt: each text the
// provider asks to translate comes back marked with its target language ("[fr] Hello"), laid out as
// the provider reads it for that prompt (the text alone, TITLE:/DESCRIPTION: lines, a numbered
// list); the language-detection prompt gets a two-letter code ("xx" of a "[xx] " mark, else guessed
// from common words, else "en"); any other prompt is answered with itself. Usage counts one token
// for each 4 characters (rounded up) of the prompt and of the answer; the answer is cut at
// max_tokens (stop_reason "max_tokens").
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OutsideServices;

static class Claude
{
    public const string DefaultKey = "standin-claude-key";

    /// <summary>The language names of the provider's prompts and their codes.</summary>
    static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["French"] = "fr", ["English"] = "en", ["Spanish"] = "es", ["German"] = "de", ["Italian"] = "it",
        ["Portuguese"] = "pt", ["Dutch"] = "nl", ["Polish"] = "pl", ["Japanese"] = "ja", ["Chinese"] = "zh",
    };

    /// <summary>Common words of the languages the detection prompt offers.</summary>
    static readonly (string Code, string[] Words)[] CommonWords =
    {
        ("en", new[] { "the", "and", "is", "of", "to", "with", "for", "this" }),
        ("fr", new[] { "le", "la", "les", "et", "est", "des", "une", "pour", "avec", "du" }),
        ("es", new[] { "el", "los", "las", "y", "es", "una", "para", "con", "del" }),
        ("de", new[] { "der", "die", "das", "und", "ist", "ein", "eine", "mit", "für", "nicht" }),
        ("it", new[] { "il", "gli", "e", "è", "una", "per", "con", "della", "che" }),
        ("pt", new[] { "o", "os", "as", "e", "é", "uma", "para", "com", "não", "do" }),
        ("nl", new[] { "de", "het", "een", "en", "is", "van", "met", "voor", "niet" }),
    };

    public static void Map(RouteGroupBuilder group, string dir)
    {
        string keyFile = Path.Combine(dir, "api-key.txt");
        DataFile.Read(keyFile, DefaultKey + "\n");
        group.MapPost("/v1/messages", async ctx =>
        {
            string key = DataFile.Read(keyFile, DefaultKey + "\n").Trim();
            if (ctx.Request.Headers["x-api-key"].ToString() != key || key == "")
            {
                await Error(ctx, 401, "authentication_error", "invalid x-api-key");
                return;
            }
            if (string.IsNullOrEmpty(ctx.Request.Headers["anthropic-version"]))
            {
                await Error(ctx, 400, "invalid_request_error", "anthropic-version: header is required");
                return;
            }
            JsonElement body;
            try { body = (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement; }
            catch (JsonException) { await Error(ctx, 400, "invalid_request_error", "The request body is not valid JSON"); return; }
            string? model = body.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            int maxTokens = body.TryGetProperty("max_tokens", out var mt) && mt.TryGetInt32(out int n) ? n : 0;
            string? prompt = Prompt(body);
            if (string.IsNullOrEmpty(model) || maxTokens < 1 || prompt == null)
            {
                await Error(ctx, 400, "invalid_request_error", string.IsNullOrEmpty(model) ? "model: Field required"
                    : maxTokens < 1 ? "max_tokens: must be at least 1" : "messages: a user message with text is required");
                return;
            }

            string text = Answer(prompt.Replace("\r\n", "\n"));
            string stop = "end_turn";
            if (Tokens(text) > maxTokens)
            {
                text = text[..(maxTokens * 4)];
                stop = "max_tokens";
            }
            await ctx.Response.WriteAsJsonAsync(new
            {
                id = "msg_" + Guid.NewGuid().ToString("N"),
                type = "message",
                role = "assistant",
                model,
                content = new[] { new { type = "text", text } },
                stop_reason = stop,
                stop_sequence = (string?)null,
                usage = new { input_tokens = Tokens(prompt), output_tokens = Tokens(text) },
            });
        });
    }

    static int Tokens(string text) => (text.Length + 3) / 4;

    static Task Error(HttpContext ctx, int status, string type, string message)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(new { type = "error", error = new { type, message } });
    }

    /// <summary>The text of the last user message: a string, or its text blocks.</summary>
    static string? Prompt(JsonElement body)
    {
        if (!body.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
            return null;
        var user = messages.EnumerateArray().LastOrDefault(e => e.TryGetProperty("role", out var r) && r.GetString() == "user");
        if (user.ValueKind != JsonValueKind.Object || !user.TryGetProperty("content", out var content))
            return null;
        if (content.ValueKind == JsonValueKind.String)
            return content.GetString();
        if (content.ValueKind != JsonValueKind.Array)
            return null;
        return string.Concat(content.EnumerateArray()
            .Where(b => b.TryGetProperty("type", out var t) && t.GetString() == "text")
            .Select(b => b.GetProperty("text").GetString()));
    }

    /// <summary>The answer to one of the provider's prompts.</summary>
    static string Answer(string prompt)
    {
        const RegexOptions S = RegexOptions.Singleline;
        var m = Regex.Match(prompt, @"^What language is this text\? Reply with ONLY the 2-letter ISO code \([^)]*\): (.*)$", S);
        if (m.Success)
            return Detect(m.Groups[1].Value);

        m = Regex.Match(prompt, @"^Translate these texts from .+? to (.+?)\.\n[^\n]*\n\n(.*)\n\nTranslations:$", S);
        if (m.Success)
        {
            string code = Code(m.Groups[1].Value);
            return string.Join("\n", Numbered(m.Groups[2].Value).Select((t, i) => $"{i + 1}. {Mark(t, code)}"));
        }

        m = Regex.Match(prompt, @"^Translate this content to (.+?) for a digital signage display\.\n\nTITLE: (.*?)\nDESCRIPTION: (.*?)\n\nCRITICAL RULES:", S);
        if (m.Success)
        {
            string code = Code(m.Groups[1].Value), title = m.Groups[2].Value, description = m.Groups[3].Value;
            // The prompt asks for EMPTY when the description adds nothing to the title.
            bool same = string.IsNullOrWhiteSpace(description) || Regex.Replace(title, @"\s+", " ").Trim() == Regex.Replace(description, @"\s+", " ").Trim();
            return $"TITLE: {Mark(title, code)}\nDESCRIPTION: {(same ? "EMPTY" : Mark(description, code))}";
        }

        m = Regex.Match(prompt, @"^Translate this text to (.+?)(?: for a digital signage display)?\.\n.*?\nText:\n(.*)\n\nTranslation:$", S);
        if (m.Success)
            return Mark(m.Groups[2].Value, Code(m.Groups[1].Value));

        return prompt;
    }

    static string Code(string languageName) => Codes.TryGetValue(languageName, out var code) ? code : languageName.ToLowerInvariant();

    static string Mark(string text, string code) => string.IsNullOrWhiteSpace(text) ? text : $"[{code}] {text}";

    /// <summary>The texts of a "1. a\n2. b" list; a line not starting the next number continues the text before it.</summary>
    static List<string> Numbered(string block)
    {
        var texts = new List<string>();
        foreach (string line in block.Split('\n'))
        {
            string start = $"{texts.Count + 1}. ";
            if (line.StartsWith(start) || texts.Count == 0)
                texts.Add(line.StartsWith(start) ? line[start.Length..] : line);
            else
                texts[^1] += "\n" + line;
        }
        return texts;
    }

    static string Detect(string text)
    {
        var mark = Regex.Match(text, @"^\[([a-z]{2})\] ");
        if (mark.Success)
            return mark.Groups[1].Value;
        var words = Regex.Matches(text.ToLowerInvariant(), @"\p{L}+").Select(w => w.Value).ToList();
        var best = CommonWords.Select(l => (l.Code, Count: words.Count(l.Words.Contains))).MaxBy(l => l.Count);
        return best.Count > 0 ? best.Code : "en";
    }
}
