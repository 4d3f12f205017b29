using System.Security.Cryptography;
using System.Text;
using HydraShared.Entities;

namespace HydraShared
{
    public static class Tools
    {
        const string Alphanumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public static string RandomString(int length)
        {
            return RandomNumberGenerator.GetString(Alphanumeric, length);
        }

        public static string EncodeTo64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Decodes standard or URL-safe base64 (as used in route segments) to UTF-8 text.
        /// </summary>
        public static string DecodeFrom64(this string base64)
        {
            var s = base64.Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        /// <summary>
        /// Azure resource ids: "/subscriptions/{s}/resourceGroups/{rg}/providers/{ns}/{type}/{name}/...".
        /// Segment 2 is the subscription, 4 the resource group, 8 the resource name, 10 and 12 the
        /// names of child resources.
        /// </summary>
        public static class Az
        {
            public static string GetPartOfId(string resourceId, int index)
            {
                var parts = resourceId.Split('/');
                return index < parts.Length ? parts[index] : "";
            }

            public static string GetPartOfId(string resourceId, ResourceType type)
            {
                return GetPartOfId(resourceId, SegmentOf(type));
            }

            /// <summary>The id cut after segment <paramref name="count"/>.</summary>
            public static string GetPartsOfId(string resourceId, int count)
            {
                return string.Join("/", resourceId.Split('/').Take(count + 1));
            }

            public static string GetPartsOfId(string resourceId, ResourceType type)
            {
                return GetPartsOfId(resourceId, SegmentOf(type));
            }

            public static string GetResourceGroupFromId(string resourceId)
            {
                return GetPartOfId(resourceId, 4);
            }

            public static string GetSubscriptionFromId(string resourceId)
            {
                return GetPartOfId(resourceId, 2);
            }

            /// <summary>
            /// Where a resource's name stands in a file share id
            /// (.../storageAccounts/{account}/fileServices/default/shares/{share}).
            /// </summary>
            static int SegmentOf(ResourceType type)
            {
                return type switch
                {
                    ResourceType.StorageAccount => 8,
                    ResourceType.StorageAccountFileShare => 12,
                    _ => throw new ArgumentOutOfRangeException(nameof(type))
                };
            }
        }
    }
}
