using System.Text;

namespace rage.ToolLib
{
    /// <summary>
    /// The hash of a name: set Value, read Key. Letters are lowered and backslashes taken as
    /// forward slashes, so "A\\B" and "a/b" share a key; null and empty give 0.
    /// </summary>
    public class Hash
    {
        public string Value { get; set; }

        public uint Key
        {
            get
            {
                if (string.IsNullOrEmpty(Value))
                {
                    return 0;
                }

                // As SpeechBuilder.GenerateHash: every UTF-8 byte of the text.
                byte[] bytes = Encoding.UTF8.GetBytes(Value);
                uint key = 0;
                for (int i = 0; i < bytes.Length; ++i)
                {
                    byte c = bytes[i];
                    if (c >= 'A' && c <= 'Z')
                        c += 'a' - 'A';
                    else if (c == '\\')
                        c = (byte)'/';

                    key += c;
                    key += key << 10;
                    key ^= key >> 6;
                }
                key += key << 3;
                key ^= key >> 11;
                key += key << 15;
                return key;
            }
        }
    }
}
