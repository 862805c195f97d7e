// Stand-in for Google.Ads.Gax.Util.FieldMasks: the update mask of every field set on a message.
using System.Collections;
using System.Reflection;
using System.Text;
using Google.Ads.GoogleAds;
using Google.Protobuf.WellKnownTypes;

namespace Google.Ads.Gax.Util
{
    public static class FieldMasks
    {
        /// <summary>
        /// The snake_case paths of the fields holding a non-default value (nested messages give
        /// "parent.child" paths); the resource name identifies the row and is never part of the mask.
        /// </summary>
        public static FieldMask AllSetFieldsOf(object message)
        {
            var mask = new FieldMask();
            Collect(message, "", mask);
            return mask;
        }

        private static void Collect(object message, string prefix, FieldMask mask)
        {
            foreach (var p in message.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.CanRead || p.GetIndexParameters().Length > 0 || p.Name == "ResourceName" || p.Name.StartsWith("Has")) continue;
                var value = p.GetValue(message);
                var path = prefix + ToSnake(p.Name);
                switch (value)
                {
                    case null:
                        continue;
                    case string s:
                        if (s.Length > 0) mask.Paths.Add(path);
                        break;
                    case IEnumerable e:
                        if (e.GetEnumerator().MoveNext()) mask.Paths.Add(path);
                        break;
                    case StandInMessage nested:
                        Collect(nested, path + ".", mask);
                        break;
                    default:
                        var type = value.GetType();
                        if (!value.Equals(Activator.CreateInstance(type))) mask.Paths.Add(path);
                        break;
                }
            }
        }

        private static string ToSnake(string name)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
                sb.Append(char.ToLowerInvariant(name[i]));
            }
            return sb.ToString();
        }
    }
}
