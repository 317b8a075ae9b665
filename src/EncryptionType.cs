/*
 * Fixed set of token cipher names as shared instances behind a private constructor. ToString
 * supplies the text written into the encryption_type element of the generated configuration.
 */
namespace norbenor.tokengen
{
    public sealed class EncryptionType
    {
        public static readonly EncryptionType AES128 = new EncryptionType("AES-128");
        public static readonly EncryptionType AES192 = new EncryptionType("AES-192");
        public static readonly EncryptionType AES256=new EncryptionType("AES-256");
        private readonly string value;

        private EncryptionType(string inValue)
        {
            this.value = inValue;
        }

        public override string ToString()
        {
            return this.value;
        }

        /// <summary>
        /// Used when no type was set on the generator.
        /// </summary>
        internal static EncryptionType getDefault()
        {
            return EncryptionType.AES128;
        }
    }
}
