/*
 * Holds one name and its string value as a struct, built either from both parts or by copying
 * another pair.
 */
namespace GARNOVIO
{
    public struct FENNOVONameValuePair
    {
        public string name;
        public string value;

        public FENNOVONameValuePair(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public FENNOVONameValuePair(FENNOVONameValuePair o)
        {
            this.name = o.name;
            this.value = o.value;
        }
    }
}
