using System;
using System.Runtime.InteropServices;

namespace VoiceElements.Common
{
	/// <summary>
	/// Wrapper around the Ghostscript library API.
	/// </summary>
	internal class GhostScript
	{
        #region gsdll32.dll Structures

        /// <summary>
        /// Wraps one ANSI string so that an array of these marshals as a contiguous array of char
        /// pointers, the argv that the init call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
		public struct gsArg
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string str;
		}

		/// <summary>
		/// Field order and types must match the native revision structure, because the native call
		/// fills a raw buffer sized from this layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
		public struct gsapi_revision_s
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string product;

			[MarshalAs(UnmanagedType.LPStr)]
			public string copyright;
	
			public int revision;

			public int revisiondate;
		}
		#endregion

		#region gsdll32.dll Delegates

		/// <summary>
		/// Native code calls these delegates, so the caller must keep references to them for as
		/// long as the instance can call back. Otherwise the garbage collector may reclaim them.
		/// </summary>
		public delegate int gsdll_stdin(IntPtr ip, ref string msg, int len);
		public delegate int gsdll_stdout(IntPtr ip, string msg, int len);
		public delegate int gsdll_stderr(IntPtr ip, string msg, int len);

		#endregion
        

        #region gsdll32.dll Imports

		//For override of the std input/output functions and error logging

		[DllImport("gsdll32.dll",ExactSpelling=false,CharSet=CharSet.Ansi)]
		public static extern int gsapi_set_stdio(
			IntPtr ptr_pinstance,
			gsdll_stdin stdin,
			gsdll_stdout stdout,
			gsdll_stderr stderr);

		// Gentle reminds all GhostScript API to be called from the same thread. 
		// GS_gsapi_new_instance, GS_gsapi_init_with_args, and gsapi_delete_instance should 
		// all be in the same thread!!!!

		//The ghostscript revision function
		[DllImport("gsdll32.dll",ExactSpelling=false)]
		public static extern int gsapi_revision(
            IntPtr ptr_gsapi_revision_s,
            int iLen);

		//Create a new ghostscript instance
		[DllImport("gsdll32.dll",ExactSpelling=false)]
		public static extern int gsapi_new_instance(
			ref IntPtr ptr_pinstance,
			IntPtr ptr_callerhandle);

		//Delete a ghostscript instance
		[DllImport("gsdll32.dll",ExactSpelling=false)]
		public static extern int gsapi_delete_instance(IntPtr ptr_pinstance);

		//Exit the ghostscript instance
		[DllImport("gsdll32.dll",ExactSpelling=false)]
		public static extern int gsapi_exit(IntPtr ptr_pinstance);

		//Initialize the ghostscript with the specified arguments
		[DllImport("gsdll32.dll",ExactSpelling=false,CharSet=CharSet.Ansi)]
		public static extern int gsapi_init_with_args(
			IntPtr ptr_pinstance,
			int argc,
			[MarshalAs(UnmanagedType.LPArray)] gsArg[] gsArgs);

		#endregion

        #region GS Functions
        public static int GS_gsapi_revision(
			out string product, 
			out string copyright,
			out long revision,
			out long revisiondate)
		{
			int retVal;

			// The buffer is sized from the managed layout, and that same length is passed to the
			// native call.
			int len = System.Runtime.InteropServices.Marshal.SizeOf(typeof(gsapi_revision_s));

            IntPtr tempPtr = Marshal.AllocHGlobal(len);
			try
			{
				retVal = gsapi_revision(tempPtr,len);
				// The string pointers are converted to managed strings here, while the buffer is
				// still allocated.
				gsapi_revision_s s_revision = (gsapi_revision_s)System.Runtime.InteropServices.Marshal.PtrToStructure(tempPtr, typeof(gsapi_revision_s));

				product = s_revision.product;
				copyright = s_revision.copyright;
				revision = s_revision.revision;
				revisiondate = s_revision.revisiondate;
			}
			finally
			{
                // Runs even if the native call or the marshaling throws. In that case the
                // exception propagates and the out values are not used.
                Marshal.FreeHGlobal(tempPtr);
			}
			return retVal;
		}

		//Create a new instance of Ghostscript, returns an error code
		public static int GS_gsapi_new_instance(out IntPtr instance)
		{
			IntPtr inst;
			inst = new IntPtr();
			// No caller handle is supplied, and the native call writes the new instance pointer
			// through the ref argument.
			int retVal = gsapi_new_instance(ref inst,IntPtr.Zero);
			instance = inst;
			return retVal;
		}

		//Delete an instance of Ghostscript
		public static void GS_gsapi_delete_instance(IntPtr instance)
		{
			// The native return code is discarded.
			gsapi_delete_instance(instance);
		}

		//Exists a ghostscript instance, returns an error code
		public static int GS_gsapi_exit(IntPtr instance)
		{
			return gsapi_exit(instance);
		}

		//Initializes ghostscript with ghostscript arguments.  Returns an error code
		public static int GS_gsapi_init_with_args(IntPtr instance, string[] args)
		{
			// A null args array throws here. An empty array passes an argc of 0.
			gsArg[] gsargs = new gsArg[args.Length];

			for (int i = 0; i < args.Length; i++)
			{
				gsargs[i] = new gsArg();
				gsargs[i].str = args[i];
			}

			// argc always equals the array length, so the two cannot disagree.
			return gsapi_init_with_args(instance, gsargs.Length, gsargs);
		}

		//Used to set the input/output/error callback functions.  Should do this before or immediately
		//after calling the init function
		public static int GS_gsapi_set_stdio(
			IntPtr instance,
			gsdll_stdin stdin,
			gsdll_stdout stdout,
			gsdll_stderr stderr)
		{
			return gsapi_set_stdio(instance, stdin, stdout, stderr);
		}

		#endregion


    }
}
