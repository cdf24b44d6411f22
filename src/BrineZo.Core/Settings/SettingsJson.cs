/*
 * Defines one shared set of System.Text.Json options for reading and writing AppSettings, and a
 * family of tolerant converters for single fields. Options is built once by Create, frozen, and
 * used by Serialize and Deserialize. The Lenient converters return a fixed fallback for any value
 * they cannot read instead of throwing, so one bad field does not lose the rest of the file.
 * HourMinuteConverter is stricter: it is registered in Options and throws on a value that is not a
 * time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BrineZo.Core.Plugins;

namespace BrineZo.Core.Settings;

/// <summary>
/// The one JSON vocabulary for settings, shared by the app and the agent.
/// camelCase names, enums as strings, times as HH:mm, so the file reads the same
/// everywhere.
/// </summary>
public static class SettingsJson
{
    /// <summary>
    /// Built once on first use of the class and frozen by Create, so every caller shares the same
    /// converters and naming rules and none can change them later.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = Create();

    public static string Serialize(AppSettings settings) => JsonSerializer.Serialize(settings, Options);

    /// <summary>
    /// Returns whatever the serializer produces for the text; the null-forgiving operator only
    /// silences the nullable warning and does not check the result.
    /// </summary>
    public static AppSettings Deserialize(string json) => JsonSerializer.Deserialize<AppSettings>(json, Options)!;

    // Reads a colour, or drops it. A bad colour reads null instead of failing the whole
    // file.
    public sealed class LenientColor : JsonConverter<string?>
    {
        /// <summary>
        /// Only a JSON string yields a colour; numbers, booleans, objects and arrays all read as
        /// null.
        /// </summary>
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                return reader.GetString();
            }
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                // A converter must leave the reader at the end of the value it was handed;
                // skipping consumes the whole object or array, which keeps the serializer from
                // throwing.
                reader.Skip();
            }
            return null;
        }

        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value);
    }

    // The level after a camera flash: a name or a number in the range 0..6. A number
    // written as a string, anything out of range and anything unreadable reads as InAMeeting.
    public sealed class LenientAfterFlash : JsonConverter<Status>
    {
        public override Status Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    // Enum.TryParse also accepts digit strings, so the int.TryParse check rejects
                    // them: "3" parses to level 3 but still falls through to InAMeeting, while
                    // "InAMeeting" in any letter case is kept if its value lies in 0..6.
                    if (Enum.TryParse(reader.GetString(), true, out Status parsed) && !int.TryParse(reader.GetString(), out _) && IsStars(parsed))
                    {
                        return parsed;
                    }
                    break;
                case JsonTokenType.Number:
                    // TryGetInt32 fails on fractions and on numbers beyond Int32, so 2.5 or 1e12
                    // read as InAMeeting; 7 or -1 fail the range check.
                    if (reader.TryGetInt32(out int number) && IsStars((Status)number))
                    {
                        return (Status)number;
                    }
                    break;
                // Skipped so that the reader ends on the closing token; the method then returns
                // the fallback.
                case JsonTokenType.StartObject or JsonTokenType.StartArray:
                    reader.Skip();
                    break;
            }
            return Status.InAMeeting;
        }

        public override void Write(Utf8JsonWriter writer, Status value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());

        /// <summary>
        /// A plain range check: any value from 0 to 6 passes, whether or not the enum names it.
        /// </summary>
        private static bool IsStars(Status level) => (int)level >= 0 && (int)level <= 6;
    }

    public sealed class LenientLabelPack : JsonConverter<LabelPack>
    {
        // A hand-typed or renamed value drops to Meeting, whichever form it takes: a name
        // must be a defined pack, a number written as a string is not taken, and a number
        // must be a defined pack too. Unreadable JSON never throws.
        public override LabelPack Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    // IsDefined rejects flag-style combinations such as "A, B" that Enum.TryParse
                    // would accept, and the int.TryParse check rejects digit strings such as "1".
                    if (Enum.TryParse(reader.GetString(), true, out LabelPack pack) && Enum.IsDefined(pack) && !int.TryParse(reader.GetString(), out _))
                    {
                        return pack;
                    }
                    break;
                case JsonTokenType.Number:
                    // A bare number is kept only if it is a defined pack; 99 reads as Meeting.
                    if (reader.TryGetInt32(out int number) && Enum.IsDefined((LabelPack)number))
                    {
                        return (LabelPack)number;
                    }
                    break;
                case JsonTokenType.StartObject or JsonTokenType.StartArray:
                    reader.Skip();
                    break;
            }
            return LabelPack.Meeting;
        }

        public override void Write(Utf8JsonWriter writer, LabelPack value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }

    public sealed class LenientAgentNudge : JsonConverter<AgentNudge>
    {
        /// <summary>
        /// Without this, a JSON null for this value type would never reach Read; with it, null ends
        /// in the non-string branch and reads as Repeat.
        /// </summary>
        public override bool HandleNull => true;

        public override AgentNudge Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                reader.Skip();
                return AgentNudge.Repeat;
            }
            if (reader.TokenType != JsonTokenType.String)
            {
                return AgentNudge.Repeat;
            }
            // Matching is case-insensitive, so "OFF" reads as Off; any other string, including
            // "repeat", reads as Repeat.
            return reader.GetString()?.ToLowerInvariant() switch
            {
                "off" => AgentNudge.Off,
                "once" => AgentNudge.Once,
                _ => AgentNudge.Repeat,
            };
        }

        /// <summary>
        /// Writes lowercase names; any value other than Off or Once is written as "repeat", which
        /// reads back as Repeat.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, AgentNudge value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value switch
            {
                AgentNudge.Off => "off",
                AgentNudge.Once => "once",
                _ => "repeat",
            });
    }

    public sealed class LenientAgentStack : JsonConverter<AgentStack>
    {
        /// <summary>
        /// Lets a JSON null reach Read, where it is not a string and so reads as Off.
        /// </summary>
        public override bool HandleNull => true;

        public override AgentStack Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                reader.Skip();
                return AgentStack.Off;
            }
            // "lip" in any letter case is the only value that turns the stack on; numbers,
            // booleans and other strings read as Off.
            return reader.TokenType == JsonTokenType.String && reader.GetString()?.ToLowerInvariant() == "lip"
                ? AgentStack.Lip
                : AgentStack.Off;
        }

        public override void Write(Utf8JsonWriter writer, AgentStack value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value == AgentStack.Lip ? "lip" : "off");
    }

    public sealed class LenientAgentConnection : JsonConverter<AgentConnection>
    {
        public override AgentConnection Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                reader.Skip();
                return AgentConnection.Off;
            }
            // Case-insensitive match on "files" or "hooks"; every other token reads as Off.
            return reader.TokenType == JsonTokenType.String
                ? reader.GetString()?.ToLowerInvariant() switch
                {
                    "files" => AgentConnection.Files,
                    "hooks" => AgentConnection.Hooks,
                    _ => AgentConnection.Off,
                }
                : AgentConnection.Off;
        }

        /// <summary>
        /// Writes the same lowercase words that Read accepts, so a written value reads back
        /// unchanged.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, AgentConnection value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value switch
            {
                AgentConnection.Files => "files",
                AgentConnection.Hooks => "hooks",
                _ => "off",
            });
    }

    private sealed class HourMinuteConverter : JsonConverter<TimeOnly>
    {
        public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // GetString returns null for a JSON null and throws for a number or boolean token, so
            // only strings get as far as parsing.
            string? text = reader.GetString();
            // Invariant parsing accepts forms such as "7:30" or "07:30:15"; anything else throws,
            // so a bad time fails the whole read.
            return text != null && TimeOnly.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out TimeOnly time)
                ? time
                : throw new JsonException($"Not a time: '{text}'.");
        }

        /// <summary>
        /// Seconds are dropped on write: 07:30:15 is read as is but written back as "07:30".
        /// </summary>
        public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static JsonSerializerOptions Create()
    {
        // Property names are written in camelCase and matched in any case; dictionary keys are
        // left as they are; comments and trailing commas are tolerated so a hand-edited file still
        // loads. The string enum converter writes enum names and by default also reads numbers.
        JsonSerializerOptions options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = null,
            WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            Converters =
            {
                new JsonStringEnumConverter(),
                new HourMinuteConverter(),
            },
        };
        // Freezes the options so the shared instance cannot be changed; populateMissingResolver
        // fills in the default reflection resolver, since a read-only options object with no
        // resolver cannot serialize.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
