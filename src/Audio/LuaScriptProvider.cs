using System;
using System.IO;
using NLua;

namespace Elnotia.Audio
{
    /// <summary>
    /// IVoiceChangerProvider implementation that embeds an NLua interpreter to execute custom audio DSP mods written in Lua.
    /// </summary>
    public class LuaScriptProvider : IVoiceChangerProvider, IDisposable
    {
        public string Id { get; }
        public string Name { get; }
        
        private readonly Lua _lua;
        /// <summary>
        /// Null when the script defines no global processBuffer function; Process then does
        /// nothing.
        /// </summary>
        private readonly LuaFunction? _processFunc;
        
        public LuaScriptProvider(string id, string filePath)
        {
            Id = id;
            Name = Path.GetFileNameWithoutExtension(filePath);
            
            _lua = new Lua(true); // true opens the standard Lua libraries
            _lua.LoadCLRPackage();
            // The script keeps math, string, table and the plain base functions; the libraries and
            // CLR bridges that reach files, processes and the runtime are taken away before it runs.
            _lua.DoString("os, io, debug, package, require, dofile, loadfile, load, luanet, import, CLRPackage = nil");
            
            // Load Lua source. A missing or broken script leaves no interpreter behind.
            try
            {
                // Runs the whole script once, so its top-level code executes here and the globals
                // read below exist only after this call.
                _lua.DoFile(filePath);
            }
            catch
            {
                // The constructor throws, so no caller ever gets an object to dispose; the
                // interpreter has to be released here.
                _lua.Dispose();
                throw;
            }
            
            // Extract exposed callbacks
            _processFunc = _lua["processBuffer"] as LuaFunction;
            
            // Update name if specified inside the script
            var scriptName = _lua["name"] as string;
            // Only a string global called name replaces the file-based name; any other type is
            // ignored.
            if (scriptName != null)
            {
                Name = scriptName;
            }
        }

        public void Process(byte[] buffer)
        {
            if (_processFunc == null) return;
            
            try
            {
                // Pass the PCM buffer to Lua for live DSP modification
                _processFunc.Call(buffer);
            }
            catch
            {
                // Suppress runtime evaluation errors from interrupting audio thread
            }
        }

        public void Dispose()
        {
            _lua?.Dispose();
        }
    }
}
