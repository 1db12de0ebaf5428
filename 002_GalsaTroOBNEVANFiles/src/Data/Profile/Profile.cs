/*
 * Pairs a .rad settings file with its binary sample file. The constructor derives the profile
 * number and the data file path from the settings path and opens an accessor. Traces are then read
 * on demand. A semaphore lets only one disk read run at a time, and GetCachedTraces keeps its
 * first result for later calls.
 */
using System.Collections.Generic;
using System.Threading;
using GalsaTro.OBNEVAN.Files.Data.Trace;
using GalsaTro.OBNEVAN.Files.RAD;
using GalsaTro.OBNEVAN.Files.Utils;

namespace GalsaTro.OBNEVAN.Files.Data.Profile
{
    /// <summary>
    /// Profile contains several traces
    /// </summary>
    public partial class Profile<T> : IProfile<T>
    {
        private readonly IRADFile _radFile;
        private readonly IRdAccessor<T> _rdAccessor;
        private IList<ITrace<T>> _traces;
        private readonly SemaphoreSlim _lock;
        public uint ProfileNumber { get; private set;}

        public Profile(IRADFile radFile)
        {
            _radFile = radFile;
            ProfileNumber = FileNameHelper.GetProfileNumber(_radFile.FilePath);

            string fileExt = FileNameHelper.GetRdExtension<T>();

            // Every '.rad' in the path is replaced by the extension FileNameHelper gives for T.
            // Building the accessor opens that file to count traces, so a missing data file makes
            // this constructor throw.
            string fileName = _radFile.FilePath.Replace(".rad", fileExt);
            _rdAccessor = new SimpleRdAccessor<T>(_radFile, fileName);

            _lock = new SemaphoreSlim(1);
        }
        
        public IRADFile GetSettings()
        {
            return _radFile;
        }
        
        public IList<ITrace<T>> GetCachedTraces()
        {
            // Once the cache is set, it is returned without locking or rereading the file.
            if (_traces != null) return _traces;
            
            _lock.Wait();
            IList<ITrace<T>> traces;
            try
            {
                traces = _rdAccessor.ReadTraces();
                _traces = traces;
            }
            finally
            {
                _lock.Release();
            }

            return traces;
        }

        public IList<ITrace<T>> GetTraces()
        {
            // Always rereads the file and leaves the cache untouched.
            _lock.Wait();
            IList<ITrace<T>> traces;
            try
            {
                traces = _rdAccessor.ReadTraces();
            }
            finally
            {
                _lock.Release();
            }

            return traces;
        }

        public void AddTraces(IList<ITrace<T>> traces)
        {
            // Overwrites the cache directly, so later GetCachedTraces calls return this list
            // instead of file contents.
            _traces = traces;
        }
    }
}
