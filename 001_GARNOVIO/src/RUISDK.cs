/*
 * Wraps a native event-tracking and message-retrieval SDK DLL that is loaded at runtime from a
 * given folder, exposing its exported C functions as C# methods that return FENNOVOResult codes.
 * The constructor builds a DLL path that matches the process bitness, loads the library, binds
 * each export it uses to a Cdecl delegate field, and creates one native instance whose handle the
 * wrapper methods pass as their first argument. Managed strings reach native code through
 * StringToPtrUtf8 wrappers that own UTF-8 copies in unmanaged memory. Strings and arrays returned
 * by native code are copied into managed objects and then released through the DLL's own free
 * export. A registered handler object receives native callbacks through three adapter delegates
 * held in fields, and Dispose destroys the native instance before unloading the library.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace GARNOVIO
{
    /// <summary>
    /// Owns two unmanaged resources, the module handle from LoadLibrary and the native instance
    /// handle, so it implements IDisposable with a finalizer as a backstop. Each constructed object
    /// calls LoadLibrary itself and releases its own reference when disposed.
    /// </summary>
    public class RUISDK : IDisposable
    {
        #region Internal Platform-specific Methods
        /// <summary>
        /// Returns the module handle of the SDK DLL, or zero on failure; SetLastError lets
        /// Marshal.GetLastWin32Error report the reason, although LoadDLLAndDelegates only tests for
        /// zero.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string libraryName);

        /// <summary>
        /// Releases one reference to the loaded module; Dispose calls it only after the native
        /// instance is destroyed, because the destroy function is code inside this module.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern Boolean FreeLibrary(IntPtr libraryHandle);

        /// <summary>
        /// Looks up an exported function by name and returns zero when the export is absent; ANSI
        /// is used because Win32 export lookup takes narrow-character names.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr libraryHandle, String procedureName);
        #endregion

        #region Constructor / Destructor

        /********************************************************
        * Constructor / Destructor
        * *******************************************************/
        public RUISDK(bool registerDefaultGraphicalReachOutHandler, string sdkDLLPath, string sdkDLLName = "fennovoSDK_5.4.0")
        {
            disposed = false;
            // Builds the full file name from folder, base name and bitness; for a folder "C:\sdk"
            // with the default name in a 64-bit process the result is
            // "C:\sdk\fennovoSDK_5.4.0.x64.dll".
            string sdkPath = sdkDLLPath;
            // Adds a separator only when it is missing, so "C:\sdk" and "C:\sdk\" produce the same
            // path; an empty sdkDLLPath throws IndexOutOfRangeException here because the index
            // becomes -1.
            if (sdkDLLPath[sdkDLLPath.Length - 1] != '\\')
            {
                sdkPath += "\\";
            }

            sdkPath += sdkDLLName;

            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one; the DLL must match the
            // process bitness or LoadLibrary returns zero.
            if (IntPtr.Size == 8)
            {
                sdkPath += ".x64.dll";
            }
            else
            {
                sdkPath += ".x86.dll";
            }

            // Must run before any native call, because fennovoCreateInstanceI and the other
            // delegate fields stay null until this binds them; it throws RUISDKCreationException
            // at the first missing DLL or export.
            LoadDLLAndDelegates(sdkPath);

            // Passes 2 as the shimTypeID argument of the native create function; the returned
            // handle is kept in sdk and used by every wrapper method below except the free calls.
            sdk = fennovoCreateInstanceI(2, registerDefaultGraphicalReachOutHandler);
            // A zero handle means no native instance exists. The runtime still finalizes an object
            // whose constructor threw, so the finalizer later runs Dispose(false), which skips the
            // destroy call because sdk is zero and frees the loaded library.
            if (sdk.ToInt64() == 0)
            {
                throw new RUISDKCreationException("Create instance failed.");
            }

            // The three adapter delegates are created once and stored in fields because
            // SetReachOutHandler gives native code function pointers made from them; a delegate
            // that the garbage collector reclaimed would leave native code holding an invalid
            // pointer.
            handlerDelegate = new FENNOVOReachOutHandlerDelegate(ReachOutHandlerAdapterCS);
            closerDelegate = new FENNOVOReachOutCloserDelegate(ReachOutCloserAdapterCS);
            getReadyForNextDelegate = new FENNOVOReachOutGetReadyForNextDelegate(ReachOutGetReadyForNextAdapterCS);
        }

        /// <summary>
        /// Runs on the finalizer thread only when Dispose was never called, sending the same native
        /// cleanup through Dispose(false).
        /// </summary>
        ~RUISDK()
        {
            // Finalizer calls Dispose.
            Dispose(false);
        }

        /// <summary>
        /// Deterministic cleanup path; SuppressFinalize stops the finalizer from running the
        /// cleanup a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destroys FENNOVOReachOut engine instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose returns here once an earlier call has freed the library.
            if (disposed)
            {
                return;
            }

            // Destroys the native instance before FreeLibrary, since fennovoDestroyInstanceI
            // points into the library; zeroing sdk afterwards stops a later call from destroying
            // the same instance twice.
            if (sdk.ToInt64() != 0)
            {
                fennovoDestroyInstanceI(sdk);
                sdk = IntPtr.Zero;
            }

            // disposing is not examined, so Dispose() and the finalizer take the same path;
            // disposed becomes true only in this branch, after the module reference is released.
            if (dllHandle != IntPtr.Zero)
            {
                FreeLibrary(dllHandle);

                disposed = true;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Returns the SDK version text, or an empty string when the native call reports any
        /// nonzero status. The native function hands back a buffer that is released through
        /// fennovoFreeI on both paths.
        /// </summary>
        public string GetSDKVersion()
        {
            IntPtr version = IntPtr.Zero;
            // The out pointer is passed to fennovoFreeI even on the failure path before the empty
            // string is returned.
            if (fennovoGetSDKVersionI(sdk, out version) != 0)
            {
                fennovoFreeI(version);
                return "";
            }

            // Decoded as ANSI, unlike reach-out messages, which go through PtrToStringUtf8; the
            // copy has to happen before the buffer is freed on the next line.
            string sdkVersion = Marshal.PtrToStringAnsi(version);
            fennovoFreeI(version);
            return sdkVersion;
        }

        /// <summary>
        /// Casts the native integer straight to FENNOVOState, so a value with no matching enum
        /// member still comes back carrying that number.
        /// </summary>
        public FENNOVOState GetState()
        {
            return (FENNOVOState)fennovoGetStateI(sdk);
        }

        /// <summary>
        /// Same pattern as GetSDKVersion: an ANSI buffer from native code is copied and then freed,
        /// and any nonzero status yields an empty string.
        /// </summary>
        public string GetClientID()
        {
            IntPtr cid = IntPtr.Zero;
            if(fennovoGetClientIDI(sdk, out cid) != 0)
            {
                fennovoFreeI(cid);
                return "";
            }

            string clientID = Marshal.PtrToStringAnsi(cid);
            fennovoFreeI(cid);
            return clientID;
        }

        /// <summary>
        /// Stores handler and hands native code the three adapter function pointers. The field is
        /// assigned before registration, so a callback arriving right after the native call already
        /// finds a handler. Calling this again swaps the handler but registers the same three
        /// pointers, since the delegate fields never change. IntPtr.Zero fills the arg parameter;
        /// the adapters receive an arg of their own and do not read it.
        /// </summary>
        public FENNOVOResult SetReachOutHandler(FENNOVOReachOutHandler handler)
        {
            this.handler = handler;
            IntPtr fp = Marshal.GetFunctionPointerForDelegate(handlerDelegate);
            IntPtr closerfp = Marshal.GetFunctionPointerForDelegate(closerDelegate);
            IntPtr readyForNextfp = Marshal.GetFunctionPointerForDelegate(getReadyForNextDelegate);
            return (FENNOVOResult)fennovoSetReachOutHandlerI(sdk, fp, closerfp, readyForNextfp, IntPtr.Zero);
        }
        #endregion

        #region Configuration Methods
        /// <summary>
        /// Path, app name and server URL travel as UTF-8 buffers, while productID and aesKeyHex are
        /// plain string parameters of the delegate and go through its default string marshalling
        /// instead. The wrappers' unmanaged copies are freed by their finalizers, so they must
        /// still be reachable while the native call runs.
        /// </summary>
        public FENNOVOResult CreateConfig(string configFilePath, string productID, string appName, string serverURL, int protocol, string aesKeyHex, bool multiSessionEnabled, bool reachOutOnAutoSync)
        {
            StringToPtrUtf8 configPtrUtf8 = new StringToPtrUtf8(configFilePath);
            StringToPtrUtf8 appNamePtrUtf8 = new StringToPtrUtf8(appName);
            StringToPtrUtf8 serverURLPtrUtf8 = new StringToPtrUtf8(serverURL);
            return (FENNOVOResult)fennovoCreateConfigI(sdk, configPtrUtf8.GetPtrUtf8(), productID, appNamePtrUtf8.GetPtrUtf8(), serverURLPtrUtf8.GetPtrUtf8(), protocol, aesKeyHex, multiSessionEnabled, reachOutOnAutoSync);
        }

        /// <summary>
        /// Sends the proxy address and credentials as UTF-8 buffers; port is an unsigned 16-bit
        /// value, so 0 through 65535 reach native code unchanged.
        /// </summary>
        public FENNOVOResult SetProxy(string address, UInt16 port, string username, string password)
        {
            StringToPtrUtf8 addressPtrUtf8 = new StringToPtrUtf8(address);
            StringToPtrUtf8 usernamePtrUtf8 = new StringToPtrUtf8(username);
            StringToPtrUtf8 passwordPtrUtf8 = new StringToPtrUtf8(password);
            return (FENNOVOResult)fennovoSetProxyI(sdk, addressPtrUtf8.GetPtrUtf8(), port, usernamePtrUtf8.GetPtrUtf8(), passwordPtrUtf8.GetPtrUtf8());
        }

        /// <summary>
        /// Forwards the flag as a bool, which the default delegate marshalling sends as a 4-byte
        /// Win32 BOOL.
        /// </summary>
        public FENNOVOResult SetReachOutOnAutoSync(bool reachOutOnAutoSyncSetting)
        {
            return (FENNOVOResult)fennovoSetReachOutOnAutoSyncI(sdk, reachOutOnAutoSyncSetting);
        }

        /// <summary>
        /// Sets edition, language, version and build number in one native call, each from its own
        /// UTF-8 wrapper; the four setters below send the same fields one at a time.
        /// </summary>
        public FENNOVOResult SetProductData(string productEdition, string productLanguage, string productVersion, string productBuildNum)
        {
            StringToPtrUtf8 editionPtrUtf8 = new StringToPtrUtf8(productEdition);
            StringToPtrUtf8 languagePtrUtf8 = new StringToPtrUtf8(productLanguage);
            StringToPtrUtf8 versionPtrUtf8 = new StringToPtrUtf8(productVersion);
            StringToPtrUtf8 numberPtrUtf8 = new StringToPtrUtf8(productBuildNum);
            return (FENNOVOResult)fennovoSetProductDataI(sdk, editionPtrUtf8.GetPtrUtf8(), languagePtrUtf8.GetPtrUtf8(), versionPtrUtf8.GetPtrUtf8(), numberPtrUtf8.GetPtrUtf8());
        }

        /// <summary>
        /// Single-field setter; like the three that follow, it makes one UTF-8 wrapper and passes
        /// its pointer with sdk.
        /// </summary>
        public FENNOVOResult SetProductEdition(string productEdition)
        {
            StringToPtrUtf8 editionPtrUtf8 = new StringToPtrUtf8(productEdition);
            return (FENNOVOResult)fennovoSetProductEditionI(sdk, editionPtrUtf8.GetPtrUtf8());
        }

        public FENNOVOResult SetProductLanguage(string productLanguage)
        {
            StringToPtrUtf8 languagePtrUtf8 = new StringToPtrUtf8(productLanguage);
            return (FENNOVOResult)fennovoSetProductLanguageI(sdk, languagePtrUtf8.GetPtrUtf8());
        }

        public FENNOVOResult SetProductVersion(string productVersion)
        {
            StringToPtrUtf8 versionPtrUtf8 = new StringToPtrUtf8(productVersion);
            return (FENNOVOResult)fennovoSetProductVersionI(sdk, versionPtrUtf8.GetPtrUtf8());
        }

        public FENNOVOResult SetProductBuildNumber(string productBuildNum)
        {
            StringToPtrUtf8 numberPtrUtf8 = new StringToPtrUtf8(productBuildNum);
            return (FENNOVOResult)fennovoSetProductBuildNumberI(sdk, numberPtrUtf8.GetPtrUtf8());
        }

        /// <summary>
        /// The five key integers go to native code unchecked. sessionID defaults to an empty
        /// string, which becomes a one-byte buffer holding only the terminator rather than a null
        /// pointer.
        /// </summary>
        public FENNOVOResult SetLicenseData(int keyType, int keyExpired, int keyActivated, int keyBlacklisted, int keyWhitelisted, string sessionID = "")
        {
            StringToPtrUtf8 sessionIDPtrUtf8 = new StringToPtrUtf8(sessionID);
            return (FENNOVOResult)fennovoSetLicenseDataI(sdk, keyType, keyExpired, keyActivated, keyBlacklisted, keyWhitelisted, sessionIDPtrUtf8.GetPtrUtf8());
        }

        /// <summary>
        /// customPropertyID is an unsigned 32-bit identifier passed unchanged; only the value is
        /// converted to UTF-8.
        /// </summary>
        public FENNOVOResult SetCustomProperty(UInt32 customPropertyID, string customValue)
        {
            StringToPtrUtf8 customValuePtrUtf8 = new StringToPtrUtf8(customValue);
            return (FENNOVOResult)fennovoSetCustomPropertyI(sdk, customPropertyID, customValuePtrUtf8.GetPtrUtf8());
        }
        #endregion

        #region Runtime Methods
        /// <summary>
        /// Starts the native instance held in sdk and casts the raw integer status to FENNOVOResult
        /// without checking that it names a defined member.
        /// </summary>
        public FENNOVOResult StartSDK()
        {
            return (FENNOVOResult)fennovoStartSDKI(sdk);
        }

        /// <summary>
        /// If 'doSync' is set to 1, a synchronous termination will be 
        /// performed before the SDK components are destructed.
        /// If set to 0, the shim will not handle any cleanup operations for 
        /// the instance and the developer is responsible for calling fennovoSync 
        /// before dispose or destroy the instance. Any other value will be 
        /// interpreted as 0.
        /// </summary>
        /// <param name="doSync">
        /// If 'doSync' is set to 1, a synchronous termination will be 
        /// performed before the SDK components are destructed.
        /// If set to 0, the shim will not handle any cleanup operations for 
        /// the instance and the developer is responsible for calling fennovoSync 
        /// before dispose or destroy the instance. Any other value will be 
        /// interpreted as 0.
        /// </param>
        public FENNOVOResult StopSDK(int doSync)
        {
            return (FENNOVOResult)fennovoStopSDKI(sdk, doSync);
        }

        /// <summary>
        /// getReachOut is forwarded as a bool argument of the native sync function.
        /// </summary>
        public FENNOVOResult Sync(bool getReachOut)
        {
            return (FENNOVOResult)fennovoSyncI(sdk, getReachOut);
        }

        /// <summary>
        /// The session ID reaches native code as a null-terminated UTF-8 buffer owned by the local
        /// wrapper.
        /// </summary>
        public FENNOVOResult StartSession(string sessionID)
        {
            StringToPtrUtf8 sessionIDPtrUtf8 = new StringToPtrUtf8(sessionID);
            return (FENNOVOResult)fennovoStartSessionI(sdk, sessionIDPtrUtf8.GetPtrUtf8());
        }

        /// <summary>
        /// Mirrors StartSession with the same UTF-8 session ID conversion.
        /// </summary>
        public FENNOVOResult StopSession(string sessionID)
        {
            StringToPtrUtf8 sessionIDPtrUtf8 = new StringToPtrUtf8(sessionID);
            return (FENNOVOResult)fennovoStopSessionI(sdk, sessionIDPtrUtf8.GetPtrUtf8());
        }

        /// <summary>
        /// Copies the four text fields of exceptionData into UTF-8 buffers and places their
        /// pointers in a sequential struct that is passed to native code by value. The GC.KeepAlive
        /// calls after the native call keep each wrapper reachable until that call returns; without
        /// them the JIT could treat a wrapper as dead once GetPtrUtf8 has run, and its finalizer
        /// could free the memory mid-call.
        /// </summary>
        public FENNOVOResult TrackException(FENNOVOExceptionEvent exceptionData, string sessionID = "")
        {
            // A local struct must have all four fields assigned before C# allows it to be passed,
            // which the next lines do one by one.
            FENNOVOExceptionEventPrivate exceptionDataPrivate;
            StringToPtrUtf8 classNamePtrUtf8 = new StringToPtrUtf8(exceptionData.className);
            StringToPtrUtf8 methodNamePtrUtf8 = new StringToPtrUtf8(exceptionData.methodName);
            StringToPtrUtf8 exceptionMessagePtrUtf8 = new StringToPtrUtf8(exceptionData.exceptionMessage);
            StringToPtrUtf8 stackTracePtrUtf8 = new StringToPtrUtf8(exceptionData.stackTrace);
            exceptionDataPrivate.className = classNamePtrUtf8.GetPtrUtf8();
            exceptionDataPrivate.methodName = methodNamePtrUtf8.GetPtrUtf8();
            exceptionDataPrivate.exceptionMessage = exceptionMessagePtrUtf8.GetPtrUtf8();
            exceptionDataPrivate.stackTrace = stackTracePtrUtf8.GetPtrUtf8();
            
            // The session ID wrapper is created inline, and its pointer goes as the last argument.
            FENNOVOResult result = (FENNOVOResult)fennovoTrackExceptionI(sdk, exceptionDataPrivate, new StringToPtrUtf8(sessionID).GetPtrUtf8());
            GC.KeepAlive(classNamePtrUtf8);
            GC.KeepAlive(methodNamePtrUtf8);
            GC.KeepAlive(exceptionMessagePtrUtf8);
            GC.KeepAlive(stackTracePtrUtf8);
            return result;
        }

        /// <summary>
        /// Category and name become UTF-8 buffers held by locals that are kept alive across the
        /// native call; the session ID wrapper is created inline.
        /// </summary>
        public FENNOVOResult TrackEvent(string eventCategory, string eventName, string sessionID = "")
        {
            StringToPtrUtf8 eventCategoryPtr = new StringToPtrUtf8(eventCategory);
            StringToPtrUtf8 eventNamePtr = new StringToPtrUtf8(eventName);
            FENNOVOResult result = (FENNOVOResult)fennovoTrackEventI(sdk, eventCategoryPtr.GetPtrUtf8(), eventNamePtr.GetPtrUtf8(), new StringToPtrUtf8(sessionID).GetPtrUtf8());
            GC.KeepAlive(eventCategoryPtr);
            GC.KeepAlive(eventNamePtr);
            return result;
        }

        /// <summary>
        /// Same as TrackEvent with an extra double, passed by value as a 64-bit floating-point
        /// argument.
        /// </summary>
        public FENNOVOResult TrackEventNumeric(string eventCategory, string eventName, double customValue, string sessionID = "")
        {
            StringToPtrUtf8 eventCategoryPtr = new StringToPtrUtf8(eventCategory);
            StringToPtrUtf8 eventNamePtr = new StringToPtrUtf8(eventName);
            FENNOVOResult result = (FENNOVOResult)fennovoTrackEventNumericI(sdk, eventCategoryPtr.GetPtrUtf8(), eventNamePtr.GetPtrUtf8(), customValue, new StringToPtrUtf8(sessionID).GetPtrUtf8());
            GC.KeepAlive(eventCategoryPtr);
            GC.KeepAlive(eventNamePtr);
            return result;
        }

        /// <summary>
        /// Same as TrackEvent with a third UTF-8 buffer for the text value, also kept alive until
        /// the call returns.
        /// </summary>
        public FENNOVOResult TrackEventText(string eventCategory, string eventName, string customValue, string sessionID = "")
        {
            StringToPtrUtf8 eventCategoryPtr = new StringToPtrUtf8(eventCategory);
            StringToPtrUtf8 eventNamePtr = new StringToPtrUtf8(eventName);
            StringToPtrUtf8 customValuePtr = new StringToPtrUtf8(customValue);
            FENNOVOResult result = (FENNOVOResult)fennovoTrackEventTextI(sdk, eventCategoryPtr.GetPtrUtf8(), eventNamePtr.GetPtrUtf8(), customValuePtr.GetPtrUtf8(), new StringToPtrUtf8(sessionID).GetPtrUtf8());
            GC.KeepAlive(eventCategoryPtr);
            GC.KeepAlive(eventNamePtr);
            GC.KeepAlive(customValuePtr);
            return result;
        }

        /// <summary>
        /// Turns the list into a native array of name/value pointer pairs plus a count.
        /// </summary>
        public FENNOVOResult TrackEventCustom(string eventCategory, string eventName, List<FENNOVONameValuePair> customValues, string sessionID = "")
        {
            // One pointer-pair struct per list entry; an empty list gives a zero-length array and
            // a count of 0.
            FENNOVONameValuePairPrivate[] customValuesPrivate = new FENNOVONameValuePairPrivate[customValues.Count];
            // Two wrappers per pair, the name at index 2*i and the value at 2*i+1; for three pairs
            // that is six wrappers, with names at 0, 2 and 4 and values at 1, 3 and 5.
            StringToPtrUtf8[] customValuesPtrUtf8 = new StringToPtrUtf8[customValues.Count * 2];
            for (int i = 0; i < customValues.Count; ++i)
            {
                FENNOVONameValuePairPrivate value;
                customValuesPtrUtf8[2 * i] = new StringToPtrUtf8(customValues[i].name);
                customValuesPtrUtf8[2 * i + 1] = new StringToPtrUtf8(customValues[i].value);
                value.name = customValuesPtrUtf8[2 * i].GetPtrUtf8();
                value.value = customValuesPtrUtf8[2 * i + 1].GetPtrUtf8();
                customValuesPrivate[i] = value;
            }

            // List.Count cannot be negative, so the cast to uint keeps the value; native code
            // reads that many entries from the array.
            uint numValues = (uint)customValues.Count;
            StringToPtrUtf8 eventCategoryPtr = new StringToPtrUtf8(eventCategory);
            StringToPtrUtf8 eventNamePtr = new StringToPtrUtf8(eventName);

            // The struct array holds only IntPtr fields, so it is blittable and reaches native
            // code as a pointer to its first element.
            FENNOVOResult result = (FENNOVOResult)fennovoTrackEventCustomI(sdk, eventCategoryPtr.GetPtrUtf8(), eventNamePtr.GetPtrUtf8(), customValuesPrivate, numValues, new StringToPtrUtf8(sessionID).GetPtrUtf8());
            // Keeping the wrapper array alive keeps every wrapper it references alive, so all name
            // and value buffers survive the native call.
            GC.KeepAlive(customValuesPtrUtf8);
            GC.KeepAlive(eventCategoryPtr);
            GC.KeepAlive(eventNamePtr);
            return result;
        }

        /// <summary>
        /// Asks the native instance to test its connection and returns the status cast to
        /// FENNOVOResult.
        /// </summary>
        public FENNOVOResult TestConnection()
        {
            return (FENNOVOResult)fennovoTestConnectionI(sdk);
        }

        /// <summary>
        /// Forwards the opt-out request for the instance held in sdk.
        /// </summary>
        public FENNOVOResult OptOut()
        {
            return (FENNOVOResult)fennovoOptOutI(sdk);
        }

        /// <summary>
        /// Asks native code for a pending message; text, count and type come back through out
        /// parameters. On success the UTF-8 buffer is decoded and then freed; on any other result
        /// the buffer is freed, message becomes an empty string and that result is returned.
        /// </summary>
        public FENNOVOResult CheckForReachOut(out string message, out int messageCount, out int messageType)
        {
            IntPtr messagePtr = IntPtr.Zero;
            FENNOVOResult result = (FENNOVOResult)fennovoCheckForReachOutI(sdk, out messagePtr, out messageCount, out messageType);
            if (result != FENNOVOResult.Ok)
            {
                fennovoFreeI(messagePtr);
                message = "";
                return result;
            }

            // Decoding must come before fennovoFreeI, since PtrToStringUtf8 reads the native bytes
            // directly.
            message = PtrToStringUtf8(messagePtr);
            fennovoFreeI(messagePtr);
            return result;
        }

        /// <summary>
        /// Same flow as CheckForReachOut, except the caller supplies the expected message type
        /// rather than receiving one.
        /// </summary>
        public FENNOVOResult CheckForReachOutOfType(out string message, out int messageCount, int messageTypeExpected)
        {
            IntPtr messagePtr = IntPtr.Zero;
            FENNOVOResult result = (FENNOVOResult)fennovoCheckForReachOutOfTypeI(sdk, out messagePtr, out messageCount, messageTypeExpected);
            if (result != FENNOVOResult.Ok)
            {
                fennovoFreeI(messagePtr);
                message = "";
                return result;
            }

            message = PtrToStringUtf8(messagePtr);
            fennovoFreeI(messagePtr);
            return result;
        }

        /// <summary>
        /// licenseKey – Must be a license key with the following format: XXXXX-XXXXX-XXXXX-XXXXX-XXXXX.
        /// licenseArray [out] - A five element array populated with the evaluation results.
        ///                      Array Index 0: isexpired
        ///                      Array Index 1: isactivated
        ///                      Array Index 2: isblacklisted
        ///                      Array Index 3: iswhitelisted
        ///                      Array Index 4: ktyepcode
        ///                      Value of 1 indicates the key has the value of the header for the element.
        ///                      A value of 0 indicates that it does not.
        ///                      A value of -1 is the default value and indicates no evaluation result is stored at the moment.
        /// </summary>
        public FENNOVOResult CheckLicenseKey(string licenseKey, out List<int> licenseArray)
        {
            // Assigned first so the out parameter holds an empty list when the failure path
            // returns early.
            licenseArray = new List<int>();
            IntPtr licenseArrayPtr = IntPtr.Zero;
            // Native code writes the address of an integer array into licenseArrayPtr; that buffer
            // is released through fennovoFreeI after its values are copied.
            FENNOVOResult result = (FENNOVOResult)fennovoCheckLicenseKeyI(sdk, new StringToPtrUtf8(licenseKey).GetPtrUtf8(), out licenseArrayPtr);
            if (result != FENNOVOResult.Ok)
            {
                fennovoFreeI(licenseArrayPtr);
                return result;
            }

            // Five entries, read by Marshal.Copy as 5 × 4 = 20 bytes of 32-bit integers starting
            // at licenseArrayPtr.
            int kIntSize = 5;
            int[] databuf = new int[kIntSize];
            for (int i = 0; i < kIntSize; ++i)
            {
                databuf[i] = -1;
            }

            // The copy must come before the free on the next line, because the copy reads memory
            // that the free gives back to the DLL.
            Marshal.Copy(licenseArrayPtr, databuf, 0, kIntSize);
            fennovoFreeI(licenseArrayPtr);

            // Moves the values into the List so the caller holds a managed copy that does not
            // depend on the released native buffer.
            for (int i = 0; i < kIntSize; ++i)
            {
                licenseArray.Add(databuf[i]);
            }

            return result;
        }

        /// <summary>
        /// newKey – The license key to process. Must be formatted to have 25 alphanumeric characters in all upper case and separated by dashes.
        /// sessionID - session ID the license key is to be assigned to. A null value or empty string will result in the key being associated with the active reserved.
        /// licenseArray [out] - A five element array populated with the evaluation results.
        ///                      Array Index 0: isexpired
        ///                      Array Index 1: isactivated
        ///                      Array Index 2: isblacklisted
        ///                      Array Index 3: iswhitelisted
        ///                      Array Index 4: ktyepcode
        ///                      Value of 1 indicates the key has the value of the header for the element.
        ///                      A value of 0 indicates that it does not.
        ///                      A value of -1 is the default value and indicates no evaluation result is stored at the moment.
        /// </summary>
        public FENNOVOResult SetLicenseKey(string newKey, out List<int> licenseArray, string sessionID = "")
        {
            // Same copy-then-free flow as CheckLicenseKey, with an added session ID sent as UTF-8;
            // on failure the list is empty, and on success it holds exactly five values.
            licenseArray = new List<int>();
            IntPtr licenseArrayPtr = IntPtr.Zero;
            FENNOVOResult result = (FENNOVOResult)fennovoSetLicenseKeyI(sdk, new StringToPtrUtf8(newKey).GetPtrUtf8(), out licenseArrayPtr, new StringToPtrUtf8(sessionID).GetPtrUtf8());
            if (result != FENNOVOResult.Ok)
            {
                fennovoFreeI(licenseArrayPtr);
                return result;
            }

            int kIntSize = 5;
            int[] databuf = new int[kIntSize];
            for (int i = 0; i < kIntSize; ++i)
            {
                databuf[i] = -1;
            }

            // Reads the five integers before fennovoFreeI releases the buffer.
            Marshal.Copy(licenseArrayPtr, databuf, 0, kIntSize);
            fennovoFreeI(licenseArrayPtr);

            for (int i = 0; i < kIntSize; ++i)
            {
                licenseArray.Add(databuf[i]);
            }

            return result;
        }

        /************************************
         * === PRIVATE CLASS METHODS === 
         * **********************************/
        private void ReachOutHandlerAdapterCS(IntPtr arg, IntPtr width, IntPtr height, int position, IntPtr message)
        {
            // Called from native code through the handler function pointer. Width and height
            // arrive as ANSI strings and the message as UTF-8, and the decoded values go to
            // handler.Handle with position unchanged. These buffers are only read here and are not
            // passed to fennovoFreeI.
            string widthString = Marshal.PtrToStringAnsi(width);
            string heightString = Marshal.PtrToStringAnsi(height);
            string messageString = PtrToStringUtf8(message);
            handler.Handle(widthString, heightString, position, messageString);
        }

        private void ReachOutCloserAdapterCS(IntPtr arg)
        {
            // Forwards the native close callback to the handler registered in SetReachOutHandler.
            handler.Close();
        }

        private int ReachOutGetReadyForNextAdapterCS(IntPtr arg)
        {
            // The handler's integer result becomes the return value of the native callback.
            return handler.GetReadyForNext();
        }

        private void LoadDLLAndDelegates(string dllName)
        {
            // Loads the library, then binds each required export to its delegate field in
            // sequence. A missing export stops at that point with RUISDKCreationException, leaving
            // later fields null and dllHandle set so that Dispose can still free the module.
            dllHandle = LoadLibrary(dllName);
            if (dllHandle == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find SDK DLL: " + dllName);
            }

            // The create export is looked up under the name fennovoCreateInstanceShimToShim, while
            // the field and delegate type use the shorter name.
            IntPtr fennovoCreateInstanceFunc = GetProcAddress(dllHandle, "fennovoCreateInstanceShimToShim");
            if (fennovoCreateInstanceFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoCreateInstanceShimToShim.");
            }
            // GetDelegateForFunctionPointer wraps the raw address in an instance of the requested
            // delegate type, applying the Cdecl convention declared on that type, so the 'as' cast
            // yields the delegate.
            fennovoCreateInstanceI = Marshal.GetDelegateForFunctionPointer(fennovoCreateInstanceFunc, typeof(fennovoCreateInstanceDelegate)) as fennovoCreateInstanceDelegate;

            IntPtr destroyInstanceFunc = GetProcAddress(dllHandle, "fennovoDestroyInstance");
            if (destroyInstanceFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoDestroyInstance.");
            }
            fennovoDestroyInstanceI = Marshal.GetDelegateForFunctionPointer(destroyInstanceFunc, typeof(fennovoDestroyInstanceDelegate)) as fennovoDestroyInstanceDelegate;

            IntPtr getSDKVersionFunc = GetProcAddress(dllHandle, "fennovoGetSDKVersion");
            if (getSDKVersionFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoGetSDKVersion.");
            }
            fennovoGetSDKVersionI = Marshal.GetDelegateForFunctionPointer(getSDKVersionFunc, typeof(fennovoGetSDKVersionDelegate)) as fennovoGetSDKVersionDelegate;

            IntPtr getStateFunc = GetProcAddress(dllHandle, "fennovoGetState");
            if (getStateFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoGetState.");
            }
            fennovoGetStateI = Marshal.GetDelegateForFunctionPointer(getStateFunc, typeof(fennovoGetStateDelegate)) as fennovoGetStateDelegate;

            IntPtr getClientIDFunc = GetProcAddress(dllHandle, "fennovoGetClientID");
            if (getClientIDFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoGetClientID.");
            }
            fennovoGetClientIDI = Marshal.GetDelegateForFunctionPointer(getClientIDFunc, typeof(fennovoGetClientIDDelegate)) as fennovoGetClientIDDelegate;

            IntPtr fennovoCreateConfigFunc = GetProcAddress(dllHandle, "fennovoCreateConfig");
            if (fennovoCreateConfigFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoCreateConfig.");
            }
            fennovoCreateConfigI = Marshal.GetDelegateForFunctionPointer(fennovoCreateConfigFunc, typeof(fennovoCreateConfigDelegate)) as fennovoCreateConfigDelegate;

            IntPtr setProxyFunc = GetProcAddress(dllHandle, "fennovoSetProxy");
            if (setProxyFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetProxy.");
            }
            fennovoSetProxyI = Marshal.GetDelegateForFunctionPointer(setProxyFunc, typeof(fennovoSetProxyDelegate)) as fennovoSetProxyDelegate;

            IntPtr fennovoSetProductDataFunc = GetProcAddress(dllHandle, "fennovoSetProductData");
            if (fennovoSetProductDataFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoProductData.");
            }
            fennovoSetProductDataI = Marshal.GetDelegateForFunctionPointer(fennovoSetProductDataFunc, typeof(fennovoSetProductDataDelegate)) as fennovoSetProductDataDelegate;

            IntPtr fennovoSetProductEditionFunc = GetProcAddress(dllHandle, "fennovoSetProductEdition");
            if (fennovoSetProductEditionFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoProductEdition.");
            }
            fennovoSetProductEditionI = Marshal.GetDelegateForFunctionPointer(fennovoSetProductEditionFunc, typeof(fennovoSetProductEditionDelegate)) as fennovoSetProductEditionDelegate;

            IntPtr fennovoSetProductLanguageFunc = GetProcAddress(dllHandle, "fennovoSetProductLanguage");
            if (fennovoSetProductLanguageFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetProductLanguage.");
            }
            fennovoSetProductLanguageI = Marshal.GetDelegateForFunctionPointer(fennovoSetProductLanguageFunc, typeof(fennovoSetProductLanguageDelegate)) as fennovoSetProductLanguageDelegate;

            IntPtr fennovoSetProductVersionFunc = GetProcAddress(dllHandle, "fennovoSetProductVersion");
            if (fennovoSetProductVersionFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetProductVersion.");
            }
            fennovoSetProductVersionI = Marshal.GetDelegateForFunctionPointer(fennovoSetProductVersionFunc, typeof(fennovoSetProductVersionDelegate)) as fennovoSetProductVersionDelegate;

            IntPtr fennovoSetProductBuildNumberFunc = GetProcAddress(dllHandle, "fennovoSetProductBuildNumber");
            if (fennovoSetProductBuildNumberFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetBuildNumber.");
            }
            fennovoSetProductBuildNumberI = Marshal.GetDelegateForFunctionPointer(fennovoSetProductBuildNumberFunc, typeof(fennovoSetProductBuildNumberDelegate)) as fennovoSetProductBuildNumberDelegate;

            IntPtr fennovoSetReachOutOnAutoSyncFunc = GetProcAddress(dllHandle, "fennovoSetReachOutOnAutoSync");
            if (fennovoSetReachOutOnAutoSyncFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetReachOutOnAutoSync.");
            }
            fennovoSetReachOutOnAutoSyncI = Marshal.GetDelegateForFunctionPointer(fennovoSetReachOutOnAutoSyncFunc, typeof(fennovoSetReachOutOnAutoSyncDelegate)) as fennovoSetReachOutOnAutoSyncDelegate;

            IntPtr fennovoSetLicenseDataFunc = GetProcAddress(dllHandle, "fennovoSetLicenseData");
            if (fennovoSetLicenseDataFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetLicenseData.");
            }
            fennovoSetLicenseDataI = Marshal.GetDelegateForFunctionPointer(fennovoSetLicenseDataFunc, typeof(fennovoSetLicenseDataDelegate)) as fennovoSetLicenseDataDelegate;

            IntPtr fennovoSetCustomPropertyFunc = GetProcAddress(dllHandle, "fennovoSetCustomProperty");
            if (fennovoSetCustomPropertyFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetCustomProperty.");
            }
            fennovoSetCustomPropertyI = Marshal.GetDelegateForFunctionPointer(fennovoSetCustomPropertyFunc, typeof(fennovoSetCustomPropertyDelegate)) as fennovoSetCustomPropertyDelegate;

            // This export receives the three adapter function pointers in SetReachOutHandler.
            IntPtr fennovoSetReachOutHandlerFunc = GetProcAddress(dllHandle, "fennovoSetReachOutHandler");
            if (fennovoSetReachOutHandlerFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetReachOutHandler.");
            }
            fennovoSetReachOutHandlerI = Marshal.GetDelegateForFunctionPointer(fennovoSetReachOutHandlerFunc, typeof(fennovoSetReachOutHandlerDelegate)) as fennovoSetReachOutHandlerDelegate;

            IntPtr startSDKFunc = GetProcAddress(dllHandle, "fennovoStartSDK");
            if (startSDKFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoStartSDK.");
            }
            fennovoStartSDKI = Marshal.GetDelegateForFunctionPointer(startSDKFunc, typeof(fennovoStartSDKDelegate)) as fennovoStartSDKDelegate;

            IntPtr stopSDKFunc = GetProcAddress(dllHandle, "fennovoStopSDK");
            if (stopSDKFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoStopSDK.");
            }
            fennovoStopSDKI = Marshal.GetDelegateForFunctionPointer(stopSDKFunc, typeof(fennovoStopSDKDelegate)) as fennovoStopSDKDelegate;

            IntPtr fennovoSyncFunc = GetProcAddress(dllHandle, "fennovoSync");
            if (fennovoSyncFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSync.");
            }
            fennovoSyncI = Marshal.GetDelegateForFunctionPointer(fennovoSyncFunc, typeof(fennovoSyncDelegate)) as fennovoSyncDelegate;

            IntPtr fennovoStartSessionFunc = GetProcAddress(dllHandle, "fennovoStartSession");
            if (fennovoStartSessionFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoStartSession.");
            }
            fennovoStartSessionI = Marshal.GetDelegateForFunctionPointer(fennovoStartSessionFunc, typeof(fennovoStartSessionDelegate)) as fennovoStartSessionDelegate;

            IntPtr fennovoStopSessionFunc = GetProcAddress(dllHandle, "fennovoStopSession");
            if (fennovoStopSessionFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoStopSession.");
            }
            fennovoStopSessionI = Marshal.GetDelegateForFunctionPointer(fennovoStopSessionFunc, typeof(fennovoStopSessionDelegate)) as fennovoStopSessionDelegate;

            IntPtr trackExceptionFunc = GetProcAddress(dllHandle, "fennovoTrackException");
            if (trackExceptionFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoTrackException.");
            }
            fennovoTrackExceptionI = Marshal.GetDelegateForFunctionPointer(trackExceptionFunc, typeof(fennovoTrackExceptionDelegate)) as fennovoTrackExceptionDelegate;

            IntPtr trackEventFunc = GetProcAddress(dllHandle, "fennovoTrackEvent");
            if (trackEventFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoTrackEvent.");
            }
            fennovoTrackEventI = Marshal.GetDelegateForFunctionPointer(trackEventFunc, typeof(fennovoTrackEventDelegate)) as fennovoTrackEventDelegate;

            IntPtr trackEventNumericFunc = GetProcAddress(dllHandle, "fennovoTrackEventNumeric");
            if (trackEventNumericFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoTrackEventNumeric.");
            }
            fennovoTrackEventNumericI = Marshal.GetDelegateForFunctionPointer(trackEventNumericFunc, typeof(fennovoTrackEventNumericDelegate)) as fennovoTrackEventNumericDelegate;

            IntPtr trackEventTextFunc = GetProcAddress(dllHandle, "fennovoTrackEventText");
            if (trackEventTextFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoTrackEventText.");
            }
            fennovoTrackEventTextI = Marshal.GetDelegateForFunctionPointer(trackEventTextFunc, typeof(fennovoTrackEventTextDelegate)) as fennovoTrackEventTextDelegate;

            IntPtr trackEventCustomFunc = GetProcAddress(dllHandle, "fennovoTrackEventCustom");
            if (trackEventCustomFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoTrackEventCustom.");
            }
            fennovoTrackEventCustomI = Marshal.GetDelegateForFunctionPointer(trackEventCustomFunc, typeof(fennovoTrackEventCustomDelegate)) as fennovoTrackEventCustomDelegate;

            IntPtr testConnectionFunc = GetProcAddress(dllHandle, "fennovoTestConnection");
            if (testConnectionFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoTestConnection.");
            }
            fennovoTestConnectionI = Marshal.GetDelegateForFunctionPointer(testConnectionFunc, typeof(fennovoTestConnectionDelegate)) as fennovoTestConnectionDelegate;

            IntPtr optOutFunc = GetProcAddress(dllHandle, "fennovoOptOut");
            if (optOutFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoOptOut.");
            }
            fennovoOptOutI = Marshal.GetDelegateForFunctionPointer(optOutFunc, typeof(fennovoOptOutDelegate)) as fennovoOptOutDelegate;

            IntPtr fennovoCheckForReachOutFunc = GetProcAddress(dllHandle, "fennovoCheckForReachOut");
            if (fennovoCheckForReachOutFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoCheckForReachOut.");
            }
            fennovoCheckForReachOutI = Marshal.GetDelegateForFunctionPointer(fennovoCheckForReachOutFunc, typeof(fennovoCheckForReachOutDelegate)) as fennovoCheckForReachOutDelegate;

            IntPtr fennovoCheckForReachOutOfTypeFunc = GetProcAddress(dllHandle, "fennovoCheckForReachOutOfType");
            if (fennovoCheckForReachOutOfTypeFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoCheckForReachOutOfType.");
            }
            fennovoCheckForReachOutOfTypeI = Marshal.GetDelegateForFunctionPointer(fennovoCheckForReachOutOfTypeFunc, typeof(fennovoCheckForReachOutOfTypeDelegate)) as fennovoCheckForReachOutOfTypeDelegate;

            IntPtr fennovoCheckLicenseKeyFunc = GetProcAddress(dllHandle, "fennovoCheckLicenseKey");
            if (fennovoCheckLicenseKeyFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoCheckLicenseKey.");
            }
            fennovoCheckLicenseKeyI = Marshal.GetDelegateForFunctionPointer(fennovoCheckLicenseKeyFunc, typeof(fennovoCheckLicenseKeyDelegate)) as fennovoCheckLicenseKeyDelegate;

            IntPtr fennovoSetLicenseKeyFunc = GetProcAddress(dllHandle, "fennovoSetLicenseKey");
            if (fennovoSetLicenseKeyFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoSetLicenseKey.");
            }
            fennovoSetLicenseKeyI = Marshal.GetDelegateForFunctionPointer(fennovoSetLicenseKeyFunc, typeof(fennovoSetLicenseKeyDelegate)) as fennovoSetLicenseKeyDelegate;

            // Every buffer handed out by native code in this class is released through this export
            // rather than through a .NET free routine.
            IntPtr fennovoFreeFunc = GetProcAddress(dllHandle, "fennovoFree");
            if (fennovoFreeFunc == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function fennovoFree.");
            }
            fennovoFreeI = Marshal.GetDelegateForFunctionPointer(fennovoFreeFunc, typeof(fennovoFreeDelegate)) as fennovoFreeDelegate;
        }

        /// <summary>
        /// Scans forward one byte at a time until the zero terminator to find the length, copies
        /// that many bytes, and decodes them as UTF-8. Bytes 0x68 0x69 0x00 give len 2 and "hi"; a
        /// native empty string gives len 0 and "".
        /// </summary>
        public static string PtrToStringUtf8(IntPtr stringPtr)
        {
            int len = 0;
            while (Marshal.ReadByte(stringPtr, len) != 0)
            {
                ++len;
            }
            byte[] buffer = new byte[len];
            Marshal.Copy(stringPtr, buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// Holds a null-terminated UTF-8 copy of a managed string in memory from AllocHGlobal.
        /// There is no Dispose, so the memory is released only by the finalizer; the pointer from
        /// GetPtrUtf8 stays valid as long as the wrapper object is reachable.
        /// </summary>
        public class StringToPtrUtf8
        {
            public StringToPtrUtf8(string managedStr)
            {
                // A null managedStr makes GetByteCount throw ArgumentNullException, so callers
                // must pass a string, and an empty one is allowed.
                int utf8ByteCount = Encoding.UTF8.GetByteCount(managedStr);
                // One extra byte for the terminator; a new byte array is zero-filled, so the last
                // byte is 0 without being written. "ab" gives 0x61 0x62 0x00, and "é" gives two
                // UTF-8 bytes plus the terminator, three in all.
                byte[] utf8Data = new byte[utf8ByteCount + 1];
                Encoding.UTF8.GetBytes(managedStr, 0, managedStr.Length, utf8Data, 0);
                // The whole buffer, terminator included, is copied so native code can find the end
                // of the string.
                NativeUtf8 = Marshal.AllocHGlobal(utf8Data.Length);
                Marshal.Copy(utf8Data, 0, NativeUtf8, utf8Data.Length);
            }

            ~StringToPtrUtf8()
            {
                // Releases the unmanaged copy once the garbage collector finalizes the wrapper;
                // after that, any pointer obtained from it is invalid.
                Marshal.FreeHGlobal(this.NativeUtf8);
            }

            private IntPtr NativeUtf8 { get; set; }

            /// <summary>
            /// Returns the same stored pointer on each call without copying.
            /// </summary>
            public IntPtr GetPtrUtf8()
            {
                return NativeUtf8;
            }
        }
        #endregion


        #region Private Class Members
        /********************************************************
        * Class Variables
        * *******************************************************/

        [StructLayout(LayoutKind.Sequential)]
        private struct FENNOVOExceptionEventPrivate
        {
            /// <summary>
            /// Sequential layout keeps these four pointer-sized fields in declaration order, and
            /// native code reads them by position, so reordering them would change which text it
            /// sees.
            /// </summary>
            public IntPtr className;
            public IntPtr methodName;
            public IntPtr exceptionMessage;
            public IntPtr stackTrace;
        }

        /// <summary>
        /// Element type of the array sent by TrackEventCustom. Both fields are IntPtr, so
        /// CharSet.Ansi does not affect them, and each element is two pointers: 16 bytes in a
        /// 64-bit process, 8 in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct FENNOVONameValuePairPrivate
        {
            public IntPtr name; // char*
            public IntPtr value; // char*
        }

        /// <summary>
        /// Set to true by Dispose once the library reference is released; a second Dispose returns
        /// early while it is true.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Module handle from LoadLibrary; zero means the library was never loaded.
        /// </summary>
        private IntPtr dllHandle;

        /// <summary>
        /// Native instance handle from the create function; Dispose sets it back to zero after
        /// destroying the instance.
        /// </summary>
        private IntPtr sdk;
        /// <summary>
        /// Target of the three adapter callbacks; null until SetReachOutHandler assigns it.
        /// </summary>
        private FENNOVOReachOutHandler handler;
        /// <summary>
        /// This field and the next two keep the adapter delegates alive for as long as native code
        /// may call through their function pointers.
        /// </summary>
        private FENNOVOReachOutHandlerDelegate handlerDelegate;
        private FENNOVOReachOutCloserDelegate closerDelegate;
        private FENNOVOReachOutGetReadyForNextDelegate getReadyForNextDelegate;


        /********************************************************
        * Delegates
        * *******************************************************/
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoCheckForReachOutDelegate(IntPtr sdk, out IntPtr message, out int messageCount, out int messageType);

        /// <summary>
        /// The expected message type is an input here, while the plain check returns the type
        /// through an out parameter.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoCheckForReachOutOfTypeDelegate(IntPtr sdk, out IntPtr message, out int messageCount, int messageTypeExpected);

        /// <summary>
        /// The key arrives as a UTF-8 pointer, and the out pointer receives a native integer array
        /// that the caller frees.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoCheckLicenseKeyDelegate(IntPtr sdk, IntPtr licenseKey, out IntPtr licenseArray);

        /// <summary>
        /// Mixes IntPtr parameters for UTF-8 text with plain strings for productID and aesKeyHex,
        /// plus two bools that default marshalling sends as 4-byte Win32 BOOL values.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoCreateConfigDelegate(IntPtr sdk, IntPtr configFilePath, string productID, IntPtr appName, IntPtr serverURL, int protocol, string aesKeyHex, bool multiSessionEnabled, bool reachOutOnAutoSync);

        /// <summary>
        /// Takes no sdk argument because it creates the instance; a zero return signals failure to
        /// the constructor.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate IntPtr fennovoCreateInstanceDelegate(uint shimTypeID, bool registerDefaultGraphicalReachOutHandler);

        /// <summary>
        /// Receives the instance handle from sdk; Dispose ignores its integer result.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoDestroyInstanceDelegate(IntPtr sdk);

        /// <summary>
        /// Accepts any pointer the SDK returned, including the out pointers from failed calls.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoFreeDelegate(IntPtr arg);

        /// <summary>
        /// The out pointer receives an ANSI client ID buffer that must be released through
        /// fennovoFree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoGetClientIDDelegate(IntPtr sdk, out IntPtr clientID);

        /// <summary>
        /// The out pointer receives an ANSI version buffer that must be released through
        /// fennovoFree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoGetSDKVersionDelegate(IntPtr sdk, out IntPtr sdkVersion);

        /// <summary>
        /// Returns the state value itself rather than a status code.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoGetStateDelegate(IntPtr sdk);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoOptOutDelegate(IntPtr sdk);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetCustomPropertyDelegate(IntPtr sdk, uint customPropertyID, IntPtr customValue);

        /// <summary>
        /// Five integer flags, then a UTF-8 session ID pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetLicenseDataDelegate(IntPtr sdk, int keyType, int keyExpired, int keyActivated, int keyBlacklisted, int keyWhitelisted, IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetLicenseKeyDelegate(IntPtr sdk, IntPtr newKey, out IntPtr licenseArray, IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetProductBuildNumberDelegate(IntPtr sdk, IntPtr productBuildNum);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetProductDataDelegate(IntPtr sdk, IntPtr productEdition, IntPtr productLanguage, IntPtr productVersion, IntPtr productBuildNum);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetProductEditionDelegate(IntPtr sdk, IntPtr productEdition);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetProductLanguageDelegate(IntPtr sdk, IntPtr productLanguage);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetProductVersionDelegate(IntPtr sdk, IntPtr productVersion);

        /// <summary>
        /// The port is an unsigned 16-bit argument between the address and credential pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetProxyDelegate(IntPtr sdk, IntPtr address, UInt16 port, IntPtr username, IntPtr password);

        /// <summary>
        /// Three callback function pointers plus an arg pointer; SetReachOutHandler passes
        /// IntPtr.Zero for arg.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetReachOutHandlerDelegate(IntPtr sdk, IntPtr handler, IntPtr closer, IntPtr getReadyForNext, IntPtr arg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSetReachOutOnAutoSyncDelegate(IntPtr sdk, bool reachOutOnAutoSyncSetting);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoStartSDKDelegate(IntPtr sdk);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoStartSessionDelegate(IntPtr sdk, IntPtr sessionID);

        /// <summary>
        /// doSync is a plain integer; StopSDK passes the caller's value through unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoStopSDKDelegate(IntPtr sdk, int doSync);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoStopSessionDelegate(IntPtr sdk, IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoSyncDelegate(IntPtr sdk, bool getReachOut);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoTestConnectionDelegate(IntPtr sdk);

        /// <summary>
        /// The struct array is marshalled as a pointer to its first element, with numValues giving
        /// the entry count.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoTrackEventCustomDelegate(IntPtr sdk, IntPtr eventCategory, IntPtr eventName, FENNOVONameValuePairPrivate[] customValues, uint numValues, IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoTrackEventDelegate(IntPtr sdk, IntPtr eventCategory, IntPtr eventName, IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoTrackEventNumericDelegate(IntPtr sdk, IntPtr eventCategory, IntPtr eventName, double customValue, IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoTrackEventTextDelegate(IntPtr sdk, IntPtr eventCategory, IntPtr eventName, IntPtr customValue, IntPtr sessionID);

        /// <summary>
        /// The exception struct is passed by value, so its four pointers are copied into the call's
        /// arguments.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int fennovoTrackExceptionDelegate(IntPtr sdk, FENNOVOExceptionEventPrivate exceptionData, IntPtr sessionID);


        /********************************************************
        * External Methods
        * *******************************************************/
        // fennovoCheckForReachOut
        private fennovoCheckForReachOutDelegate fennovoCheckForReachOutI = null;

        // fennovoCheckForReachOutOfType
        private fennovoCheckForReachOutOfTypeDelegate fennovoCheckForReachOutOfTypeI = null;

        // fennovoCheckLicenseKey
        private fennovoCheckLicenseKeyDelegate fennovoCheckLicenseKeyI = null;

        // fennovoCreateConfig
        private fennovoCreateConfigDelegate fennovoCreateConfigI = null;

        // fennovoCreateInstance
        private fennovoCreateInstanceDelegate fennovoCreateInstanceI = null;

        // fennovoDestroyInstance
        private fennovoDestroyInstanceDelegate fennovoDestroyInstanceI = null;

        // fennovoFree
        fennovoFreeDelegate fennovoFreeI = null;

        // fennovoGetClientID
        private fennovoGetClientIDDelegate fennovoGetClientIDI = null;

        // fennovoGetSDKVersion
        private fennovoGetSDKVersionDelegate fennovoGetSDKVersionI = null;

        // fennovoGetState
        private fennovoGetStateDelegate fennovoGetStateI = null;

        // fennovoOptOut
        private fennovoOptOutDelegate fennovoOptOutI = null;

        // fennovoSetCustomProperty
        private fennovoSetCustomPropertyDelegate fennovoSetCustomPropertyI = null;

        // fennovoSetLicenseData
        private fennovoSetLicenseDataDelegate fennovoSetLicenseDataI = null;

        // fennovoSetLicenseKey
        private fennovoSetLicenseKeyDelegate fennovoSetLicenseKeyI = null;

        // fennovoSetProductBuildNumber
        private fennovoSetProductBuildNumberDelegate fennovoSetProductBuildNumberI = null;

        // fennovoSetProductData
        private fennovoSetProductDataDelegate fennovoSetProductDataI = null;

        // fennovoSetProductEdition
        private fennovoSetProductEditionDelegate fennovoSetProductEditionI = null;

        // fennovoSetProductLanguage
        private fennovoSetProductLanguageDelegate fennovoSetProductLanguageI = null;

        // fennovoSetProductVersion
        private fennovoSetProductVersionDelegate fennovoSetProductVersionI = null;

        // fennovoSetProxy
        private fennovoSetProxyDelegate fennovoSetProxyI = null;

        // fennovoSetReachOutHandler
        private fennovoSetReachOutHandlerDelegate fennovoSetReachOutHandlerI = null;

        // fennovoSetReachOutOnAutoSync
        private fennovoSetReachOutOnAutoSyncDelegate fennovoSetReachOutOnAutoSyncI = null;

        // fennovoStartSDK
        private fennovoStartSDKDelegate fennovoStartSDKI = null;

        // fennovoStartSession
        private fennovoStartSessionDelegate fennovoStartSessionI = null;

        // fennovoStopSDK
        private fennovoStopSDKDelegate fennovoStopSDKI = null;

        // fennovoStopSession
        private fennovoStopSessionDelegate fennovoStopSessionI = null;

        // fennovoSync
        private fennovoSyncDelegate fennovoSyncI = null;

        // fennovoTestConnection
        private fennovoTestConnectionDelegate fennovoTestConnectionI = null;

        // fennovoTrackEvent
        private fennovoTrackEventDelegate fennovoTrackEventI = null;

        // fennovoTrackEventCustom
        private fennovoTrackEventCustomDelegate fennovoTrackEventCustomI = null;

        // fennovoTrackEventNumeric
        private fennovoTrackEventNumericDelegate fennovoTrackEventNumericI = null;

        // fennovoTrackEventText
        private fennovoTrackEventTextDelegate fennovoTrackEventTextI = null;

        // fennovoTrackException
        private fennovoTrackExceptionDelegate fennovoTrackExceptionI = null;
        #endregion
    }
}
