// Stand-in for Net.Sf.Pkcs11 (the PKCS#11 wrapper that talks to the signing token, a hardware
// device). No token is present here: a module loads and initialises, but its slot list is empty,
// so the signing branch of SignNOrProtectPDF is never entered.
using System;

namespace Net.Sf.Pkcs11
{
    public enum UserType
    {
        SO,
        User
    }

    public class Module
    {
        private readonly string _libraryPath;
        private bool _initialized;

        private Module(string libraryPath)
        {
            _libraryPath = libraryPath;
        }

        public string LibraryPath { get { return _libraryPath; } }

        public static Module GetInstance(string libraryPath)
        {
            return new Module(libraryPath);
        }

        public void Initialize()
        {
            _initialized = true;
        }

        /// <summary>Slots (with a token present when tokenPresent is true). None here.</summary>
        public Slot[] GetSlotList(bool tokenPresent)
        {
            if (!_initialized)
            {
                throw new InvalidOperationException("PKCS#11 module not initialised: " + _libraryPath);
            }
            return new Slot[0];
        }

        public void Finalize_()
        {
            _initialized = false;
        }
    }

    public class SlotInfo
    {
        public bool IsTokenPresent { get; internal set; }
    }

    public class Slot
    {
        public Slot()
        {
            SlotInfo = new SlotInfo();
        }

        public SlotInfo SlotInfo { get; private set; }
    }

    public class Token
    {
        private readonly Slot _slot;

        public Token(Slot slot)
        {
            _slot = slot;
        }

        public Session OpenSession(bool readOnly)
        {
            if (_slot == null || !_slot.SlotInfo.IsTokenPresent)
            {
                throw new InvalidOperationException("No token present in the slot.");
            }
            return new Session();
        }
    }

    public class Session
    {
        private bool _loggedIn;
        private bool _open = true;

        internal Session() { }

        public void Login(UserType userType, char[] pin)
        {
            if (!_open)
            {
                throw new InvalidOperationException("Session closed.");
            }
            _loggedIn = true;
        }

        public void Logout()
        {
            _loggedIn = false;
        }

        public void CloseSession()
        {
            _loggedIn = false;
            _open = false;
        }

        public bool IsLoggedIn { get { return _loggedIn; } }
    }
}
