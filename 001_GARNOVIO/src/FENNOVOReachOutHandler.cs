/*
 * An abstract base whose subclasses supply Handle, Close and GetReadyForNext, while its own
 * constructor and finalizer do nothing.
 */
namespace GARNOVIO
{
    public abstract class FENNOVOReachOutHandler
    {
        public abstract void Handle(string width, string height, int position, string message);
        public abstract void Close();
        public abstract int GetReadyForNext();

        public FENNOVOReachOutHandler()
        {
        }

        ~FENNOVOReachOutHandler()
        {
        }
    }
}
