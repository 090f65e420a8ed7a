/*
 * Exposes a COM-visible object whose methods each forward one request to the hosting form and
 * return the form's string result unchanged, except that the folder picker's result is quoted.
 * Every method checks InvokeRequired and, from another thread, runs the form method through Invoke
 * so the form's work happens on its own UI thread. Null arguments are replaced with defaults
 * before forwarding.
 */
using System;
using System.Runtime.InteropServices;

namespace RiaMusicShell
{
    /// <summary>
    /// AutoDual generates a dual interface, so COM clients can call these public methods by name or
    /// through a vtable.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class RiaNativeHost
    {
        /// <summary>
        /// Set once in the constructor and never null-checked, so every method depends on it being
        /// a live form.
        /// </summary>
        MainForm _form;
        public RiaNativeHost(MainForm form) { _form = form; }

        public string PickLibraryFolder()
        {
            string result=null;
            // Invoke blocks until the delegate finishes on the UI thread, so result is assigned
            // before the return reads it.
            if (_form.InvokeRequired)
                _form.Invoke(new Action(()=>{ result=_form.PickLibraryFolder(); }));
            else result=_form.PickLibraryFolder();
            // A null result is returned as the bare text null, anything else as a quoted string
            // from Program.JsonQuote.
            return result==null? "null" : Program.JsonQuote(result);
        }
        public string LibraryStatus()
        {
            string result=null;
            if (_form.InvokeRequired) _form.Invoke(new Action(()=>{ result=_form.LibraryStatusJson(); }));
            else result=_form.LibraryStatusJson();
            return result;
        }
        public string ScanLibrary(string kind)
        {
            string result=null;
            // A null kind is sent as "audio".
            if (_form.InvokeRequired) _form.Invoke(new Action(()=>{ result=_form.ScanLibraryJson(kind??"audio"); }));
            else result=_form.ScanLibraryJson(kind??"audio");
            return result;
        }
        public string UserDataRead(string path)
        {
            string result=null;
            // A null path is sent as the empty string; what that means is left to
            // UserDataReadJson.
            if (_form.InvokeRequired) _form.Invoke(new Action(()=>{ result=_form.UserDataReadJson(path??""); }));
            else result=_form.UserDataReadJson(path??"");
            return result;
        }
        public string UserDataWrite(string path,string content)
        {
            string result=null;
            if (_form.InvokeRequired) _form.Invoke(new Action(()=>{ result=_form.UserDataWriteJson(path??"",content??""); }));
            else result=_form.UserDataWriteJson(path??"",content??"");
            return result;
        }
        public string UserDataList(string path)
        {
            string result=null;
            if (_form.InvokeRequired) _form.Invoke(new Action(()=>{ result=_form.UserDataListJson(path??""); }));
            else result=_form.UserDataListJson(path??"");
            return result;
        }
        public string UserDataDelete(string path)
        {
            string result=null;
            if (_form.InvokeRequired) _form.Invoke(new Action(()=>{ result=_form.UserDataDeleteJson(path??""); }));
            else result=_form.UserDataDeleteJson(path??"");
            return result;
        }
        public string SaveRecording(string name,string data)
        {
            string result=null;
            // Both name and data default to the empty string when null.
            if (_form.InvokeRequired) _form.Invoke(new Action(()=>{ result=_form.SaveRecordingJson(name??"",data??""); }));
            else result=_form.SaveRecordingJson(name??"",data??"");
            return result;
        }
    }
}
