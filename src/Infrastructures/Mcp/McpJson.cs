using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;

namespace Soldevel.BackEnd.Infrastructures.Mcp
{
    /// <summary>
    /// Serializer dùng chung cho toàn bộ giao tiếp MCP.
    /// - Key đầu ra / schema: snake_case (quy ước IoT: device_status, name_vn, is_active...)
    /// - Nhận input: map snake_case -> PascalCase của class .NET
    /// - Enum: đầu ra snake_case; nhận linh hoạt cả số, snake_case, PascalCase
    /// </summary>
    public static class McpJson
    {
        /// <summary>
        /// Shared by every read and write. Null members are left out of the output, and unmatched
        /// input keys are dropped rather than raising an error.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new McpNamingStrategy()
            },
            Converters = { new McpEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None, // giảm số token gửi cho LLM
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            DateParseHandling = DateParseHandling.None, // giữ chuỗi ISO như Swagger
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// Used only for building schemas. It has to name properties and enum values the same way
        /// as Settings, or the schema would advertise keys that the Newtonsoft reader does not
        /// bind.
        /// </summary>
        private static readonly JsonSerializerOptions SchemaOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = new McpSnakeCasePolicy(),
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(new McpSnakeCasePolicy()) },
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
            {
                Modifiers = { RemoveNewtonsoftExtensionData }
            }
        };

        #region Naming

        /// <summary>BeOfflineMode -> be_offline_mode; LastHeartbeatAt -> last_heartbeat_at; Urn -> urn.</summary>
        public static string ToSnakeCase(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            StringBuilder sb = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsUpper(c))
                {
                    if (i > 0)
                    {
                        char prev = name[i - 1];
                        // Example: "HTTPServer" becomes "http_server". At 'S' the previous char is
                        // upper and the next is lower, so an underscore starts the new word.
                        bool nextLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                        // Tách từ trước ranh giới thường->HOA, và trước HOA đầu của "từ tiếp theo lẫn từ trước".
                        if (char.IsLower(prev) || char.IsDigit(prev) || (char.IsUpper(prev) && nextLower))
                        {
                            sb.Append('_');
                        }
                    }
                    sb.Append(char.ToLowerInvariant(c));
                }
                else if (char.IsDigit(c))
                {
                    // A digit after a lowercase letter starts a new word: "Hang1" becomes "hang_1"
                    // and "Item2B" becomes "item_2_b". Digits after an uppercase letter or another
                    // digit stay attached.
                    if (i > 0 && char.IsLower(name[i - 1]))
                    {
                        sb.Append('_');
                    }
                    sb.Append(c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Chuẩn hoá một path sai lệch hoa/thường slot-by-slot:
        /// "SearchFilter.DeviceNameVn" -> "search_filter.device_name_vn"; "Payload.LastHeartbeatAt" -> "payload.last_heartbeat_at".
        /// Giữ nguyên segment dạng "Criteria[0]" (chỉ đổi phần tên).
        /// </summary>
        public static string ToSnakeCasePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                // A null path becomes an empty string, so callers can always concatenate or
                // display the result.
                return path ?? string.Empty;
            }

            string[] parts = path.Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                string segment = parts[i];
                int bracket = segment.IndexOf('[');
                string name = bracket >= 0 ? segment.Substring(0, bracket) : segment;
                string index = bracket >= 0 ? segment.Substring(bracket) : string.Empty;
                // Segment bắt đầu chữ hoa / PascalCase ("Criteria", "LastHeartbeatAt") => đổi sang snake_case.
                if (name.Length > 0 && char.IsUpper(name[0]) && !name.Contains('_'))
                {
                    name = ToSnakeCase(name);
                }
                // Segment snake_case ("search_filter", "device_name_vn") giữ nguyên; chỉ thêm lại [index] nếu có
                parts[i] = name + index;
            }
            return string.Join('.', parts);
        }

        /// <summary>"hang_1" == "Hang_1" == "HANG_1" == "hang-1" == 1; không hợp lệ thì null.</summary>
        public static object ParseEnumLoose(Type enumType, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string normalized = NormalizeEnumKey(value);
            // Matching by name comes before numeric parsing, and the first member in GetNames
            // order wins. Two members that normalize to the same key, such as A_1 and A1,
            // therefore always resolve to the first.
            foreach (string member in Enum.GetNames(enumType))
            {
                if (NormalizeEnumKey(member) == normalized)
                {
                    return Enum.Parse(enumType, member);
                }
            }

            // Cho phép truyền số nguyên: "2" -> Hang_2
            if (long.TryParse(value.Trim(), out long numeric) && Enum.IsDefined(enumType, Enum.ToObject(enumType, numeric)))
            {
                return Enum.ToObject(enumType, numeric);
            }

            return null;
        }

        /// <summary>
        /// Bỏ qua gạch dưới, gạch ngang, khoảng trắng và viết thường: "hang_1" == "Hang_1" == "HANG_1" == "hang-1".
        /// </summary>
        private static string NormalizeEnumKey(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Every non-letter, non-digit char is dropped, not only '_', '-' and spaces.
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }

        #endregion

        #region Serialize / Deserialize

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);

        public static T Deserialize<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        /// <summary>
        /// Parse arguments của tools/call thành class Request (quy ước snake_case).
        /// Trả về danh sách key lạ để báo lại cho agent,
        /// không ném lỗi làm mất cả request.
        /// </summary>
        public static T ParseArguments<T>(IDictionary<string, JsonElement> arguments, out List<string> unknownKeys)
            where T : class, new()
        {
            unknownKeys = new List<string>();
            // Missing or empty arguments give a default instance with no unknown keys, so the
            // request's own defaults apply.
            if (arguments == null || arguments.Count == 0)
            {
                return new T();
            }

            // Comparison is ordinal against the snake_case names, so a PascalCase key like
            // "DeviceName" is reported as unknown.
            HashSet<string> known = KnownPropertyNames(typeof(T));
            foreach (string key in arguments.Keys)
            {
                if (!known.Contains(key))
                {
                    unknownKeys.Add(key);
                }
            }

            // The JsonElement values are written back to text so that the Newtonsoft Settings,
            // with their naming and enum converter, do the binding. Unknown keys stay in the text
            // and are ignored during binding.
            string json = System.Text.Json.JsonSerializer.Serialize(arguments);
            try
            {
                // A literal JSON null yields null from the deserializer, so an instance is always
                // returned.
                return Deserialize<T>(json) ?? new T();
            }
            catch (JsonSerializationException ex)
            {
                // Ném lỗi kèm Path để agent biết tên phải range nào bị truyền sai
                throw new McpArgumentException(ex.Path, ex.Message, ex);
            }
            catch (JsonReaderException ex)
            {
                throw new McpArgumentException(ex.Path, ex.Message, ex);
            }
        }

        /// <summary>Tên property của class (sau naming snake_case).</summary>
        public static HashSet<string> KnownPropertyNames(Type type)
        {
            // Only object contracts have properties. Primitives, arrays and dictionaries give an
            // empty set, which makes every argument key unknown.
            if (Settings.ContractResolver.ResolveContract(type) is JsonObjectContract contract)
            {
                return contract.Properties
                    .Where(p => !p.Ignored)
                    .Select(p => p.PropertyName)
                    .ToHashSet(StringComparer.Ordinal);
            }
            return new HashSet<string>(StringComparer.Ordinal);
        }

        #endregion

        #region JSON Schema

        /// <summary>
        /// Loại extension-data property của Newtonsoft ([JsonExtensionData] JObject) khỏi schema.Text.Json.
        /// </summary>
        private static void RemoveNewtonsoftExtensionData(System.Text.Json.Serialization.Metadata.JsonTypeInfo typeInfo)
        {
            if (typeInfo.Kind != System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object)
            {
                return;
            }
            // The loop runs backwards so that RemoveAt does not shift indexes that have not been
            // visited yet.
            for (int i = typeInfo.Properties.Count - 1; i >= 0; i--)
            {
                var property = typeInfo.Properties[i];
                bool isNewtonsoftExt = property.AttributeProvider?.IsDefined(typeof(JsonExtensionDataAttribute), true) == true;
                // JToken-typed members, and generic members such as dictionaries with JToken
                // arguments, have no useful schema and would expose raw JSON trees, so they are
                // removed even without the attribute.
                bool isJTokenTyped = typeof(JToken).IsAssignableFrom(property.PropertyType)
                    || (property.PropertyType.IsGenericType && property.PropertyType.GetGenericArguments().Any(a => typeof(JToken).IsAssignableFrom(a)));
                if (isNewtonsoftExt || isJTokenTyped)
                {
                    typeInfo.Properties.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Generate inputSchema cho tools/list:
        /// property snake_case, enum -> giá trị chuỗi snake_case, description lấy từ [Description],
        /// XML doc (/// <summary>) và required (non-nullable chưa gán default). type:"object" cấp gốc luôn có.
        /// </summary>
        public static JsonElement BuildInputSchema(Type inputType)
        {
            // With TreatNullObliviousAsNonNullable, reference properties without nullable
            // annotations count as non-nullable. This affects IsSetNullable and therefore the
            // required list.
            JsonNode schemaNode = JsonSchemaExporter.GetJsonSchemaAsNode(SchemaOptions, inputType, new JsonSchemaExporterOptions
            {
                TreatNullObliviousAsNonNullable = true,
                TransformSchemaNode = TransformSchemaNode
            });

            // A type with no members can export without "type" or "properties". The root is forced
            // into an object schema here so that every tool still advertises one.
            if (schemaNode is JsonObject rootObject)
            {
                if (!rootObject.ContainsKey("type"))
                {
                    rootObject["type"] = "object";
                }
                if (!rootObject.ContainsKey("properties"))
                {
                    rootObject["properties"] = new JsonObject();
                }
            }

            return System.Text.Json.JsonSerializer.SerializeToElement(schemaNode);
        }

        /// <summary>
        /// Property mà khi gửi thiếu sẽ bị server ép về mặc định (bool=false, số=0, string rỗng...).
        /// Nullable => optional; bool => optional. Số/enum/struct chưa gán giá trị, string rỗng => required.
        /// </summary>
        private static JsonNode TransformSchemaNode(JsonSchemaExporterContext context, JsonNode node)
        {
            if (node is not JsonObject obj)
            {
                return node;
            }

            // Nullable<T> enums and structs are unwrapped so they get the same enum description as
            // T.
            Type type = Nullable.GetUnderlyingType(context.TypeInfo.Type) ?? context.TypeInfo.Type;

            // 1) enum: giá trị đã là snake_case (nhờ JsonStringEnumConverter + policy). snake_name = Description
            if (type.IsEnum && obj.ContainsKey("enum") && !obj.ContainsKey("description"))
            {
                // An alias (DRAFTED = Drafted) has the same snake_case name: each name is listed once.
                obj["enum"] = new JsonArray(obj["enum"].AsArray().DistinctBy(v => v?.ToJsonString()).Select(v => v?.DeepClone()).ToArray());
                string members = string.Join("; ", Enum.GetNames(type).DistinctBy(ToSnakeCase)
                    .Select(n =>
                    {
                        string desc = type.GetField(n)?.GetCustomAttribute<DescriptionAttribute>()?.Description;
                        return string.IsNullOrEmpty(desc) ? ToSnakeCase(n) : $"{ToSnakeCase(n)} = {desc}";
                    }));
                obj["description"] = members;
            }

            // 2) Property: ghi đè description bằng XML doc nếu có
            if (context.PropertyInfo is { } propertyInfo)
            {
                // The CLR property name is needed for the XML doc ID, because propertyInfo.Name is
                // already the snake_case JSON name.
                string propertyName = (propertyInfo.AttributeProvider as PropertyInfo)?.Name ?? propertyInfo.Name;
                string xmlDoc = McpXmlDocs.PropertySummary(propertyInfo.DeclaringType, propertyName);
                if (!string.IsNullOrEmpty(xmlDoc))
                {
                    // When both exist, the XML summary comes first and the earlier text follows in
                    // parentheses. For an enum property this keeps the member list built in step
                    // 1.
                    obj["description"] = obj.TryGetPropertyValue("description", out JsonNode existing) && existing != null
                        ? $"{xmlDoc} ({existing})"
                        : (JsonNode)xmlDoc;
                }
            }
            // 3) Object gốc: tính required từ trạng thái sẵn có của instance mẫu
            else if (context.TypeInfo.Kind == System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object
                && obj.ContainsKey("properties") && !obj.ContainsKey("required"))
            {
                object sample = CreateSample(context.TypeInfo.Type);
                var required = context.TypeInfo.Properties
                    .Where(p => p.Set != null && !p.IsSetNullable && IsRequired(p, sample))
                    .Select(p => (JsonNode)p.Name)
                    .ToArray();
                if (required.Length > 0)
                {
                    obj["required"] = new JsonArray(required);
                }
            }

            return obj;
        }

        private static bool IsRequired(System.Text.Json.Serialization.Metadata.JsonPropertyInfo property, object sample)
        {
            var type = property.PropertyType;
            // A missing sample, which happens when there is no public parameterless constructor or
            // it throws, leaves current null. In that case every string and value-type property
            // counts as required.
            object current = sample != null && property.Get != null ? property.Get(sample) : null;

            if (type == typeof(string))
            {
                return string.IsNullOrEmpty(current as string); // non-nullable string "" mặc định sẽ bị ép thành null => cần required
            }
            if (type == typeof(bool))
            {
                return false; // thiếu bool => false, là giá trị hợp lệ nên cho optional
            }
            // Struct/enum/số: required khi non-nullable và chưa gán giá trị khác default
            return type.IsValueType
                && Nullable.GetUnderlyingType(type) == null
                && (current == null || object.Equals(current, Activator.CreateInstance(type)));
        }

        private static object CreateSample(Type type)
        {
            try
            {
                // Only public parameterless constructors are used. Any exception from the
                // constructor is swallowed so schema generation keeps going.
                return type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region Newtonsoft contracts

        private sealed class McpNamingStrategy : NamingStrategy
        {
            public McpNamingStrategy()
            {
                // Dictionary keys and extension-data names pass through unchanged, so free-form
                // keys keep the casing the caller sent.
                ProcessDictionaryKeys = false;
                // Names set explicitly through JsonProperty are kept as written and are not
                // converted to snake_case.
                OverrideSpecifiedNames = false;
                ProcessExtensionDataNames = false;
            }

            protected override string ResolvePropertyName(string name)
            {
                return ToSnakeCase(name);
            }
        }

        /// <summary>
        /// Enum -> snake_case string; đọc được cả "hang_1"/"Hang_1"/"1"/1.
        /// Giá trị lạ => ném JsonSerializationException kèm Path (agent thấy được path bị sai).
        /// </summary>
        private sealed class McpEnumConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                Type enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;

                switch (reader.TokenType)
                {
                    case JsonToken.Null:
                        // Null is rejected only for non-nullable enums. A Nullable<T> target
                        // accepts null.
                        if (objectType == enumType)
                        {
                            throw new JsonSerializationException($"Không nhận null cho {enumType.Name}", reader.Path, 0, 0, null);
                        }
                        return null;

                    case JsonToken.Integer:
                        // Integers are checked against defined members, so flag combinations that
                        // have no single member are rejected.
                        long numeric = Convert.ToInt64(reader.Value);
                        object enumValue = Enum.ToObject(enumType, numeric);
                        if (!Enum.IsDefined(enumType, enumValue))
                        {
                            throw new JsonSerializationException(
                                $"Giá trị {numeric} không hợp lệ cho {enumType.Name}; nhận: {AllowedValues(enumType)}",
                                reader.Path, 0, 0, null);
                        }
                        return enumValue;

                    case JsonToken.String:
                        string text = (string)reader.Value;
                        // Blank text becomes null only for Nullable<T>. For a non-nullable enum it
                        // goes to ParseEnumLoose, gets null back, and throws below.
                        if (string.IsNullOrWhiteSpace(text) && enumType != objectType)
                        {
                            return null;
                        }
                        object parsed = ParseEnumLoose(enumType, text);
                        if (parsed == null)
                        {
                            throw new JsonSerializationException(
                                $"Giá trị \"{text}\" không hợp lệ cho {enumType.Name}; nhận: {AllowedValues(enumType)}",
                                reader.Path, 0, 0, null);
                        }
                        return parsed;

                    default:
                        throw new JsonSerializationException(
                            $"Kiểu {reader.TokenType} không hợp lệ cho {enumType.Name}; nhận: {AllowedValues(enumType)}",
                            reader.Path, 0, 0, null);
                }
            }

            public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
            {
                if (value == null)
                {
                    writer.WriteNull();
                    return;
                }
                // Output uses the member name in snake_case, which ParseEnumLoose accepts again on
                // input, so values survive a round trip.
                writer.WriteValue(ToSnakeCase(value.ToString()));
            }

            private static string AllowedValues(Type enumType)
            {
                return string.Join(", ", Enum.GetNames(enumType).Select(ToSnakeCase).Distinct());
            }
        }

        #endregion

        private sealed class McpSnakeCasePolicy : System.Text.Json.JsonNamingPolicy
        {
            public override string ConvertName(string name) => McpJson.ToSnakeCase(name);
        }
    }

    /// <summary>Lỗi tham số tool kèm Path để agent biết range nào bị sai.</summary>
    public sealed class McpArgumentException : Exception
    {
        public string Path { get; }

        /// <summary>
        /// Path comes from the Newtonsoft exception and is in the JSON key form the agent sent,
        /// such as snake_case with [index].
        /// </summary>
        public McpArgumentException(string path, string message, Exception inner = null)
            : base(message, inner)
        {
            Path = path;
        }
    }
}
