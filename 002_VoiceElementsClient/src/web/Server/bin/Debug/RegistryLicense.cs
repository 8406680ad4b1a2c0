/*
 * Supplies component licenses through the .NET LicenseProvider model. At runtime,
 * RegistryLicenseProvider grants a RuntimeRegistryLicense only when the context holds a saved key
 * for the type. At design time it stores authorization data in a named thread data slot and calls
 * AuthSec.Authorize. On success it saves a DesigntimeRegistryLicense key into the context.
 */
using System;
using System.ComponentModel;
using System.Security.Permissions;

using NordaTro;
using System.Threading;

namespace VoiceElements.Client
{
	internal class DesigntimeRegistryLicense : License
	{
		private Type type;
    //Construct.
		public DesigntimeRegistryLicense(Type type)
		{
			if(type == null) {
				throw new NullReferenceException("The licensed type reference may not be null.");
			}

			this.type = type;
		}
		public override string LicenseKey
		{
			get
			{
				return "type.GUID.ToString()";
			}
		}
		public override void Dispose()
		{
		}
	}
	internal class RuntimeRegistryLicense : License
	{
		private Type type;
		//Construct.
		public RuntimeRegistryLicense(Type type)
		{
			if(type == null) {
				throw new NullReferenceException("The licensed type reference may not be null.");
			}

			this.type = type;
		}
		public override string LicenseKey
		{
			get
			{
				return "type.GUID.ToString()";
			}
		}
		public override void Dispose()
		{
		}
	}
	internal class RegistryLicenseProvider : LicenseProvider
	{
		//Construct.
		public RegistryLicenseProvider()
		{
		}
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			string key;
			bool authorized = false;
			// In runtime mode, any non-null saved key is accepted, and its content is not
			// compared.
			if(context.UsageMode == LicenseUsageMode.Runtime) {
				key = context.GetSavedLicenseKey(type, null);

				if(key != null) {
					return new RuntimeRegistryLicense(type);
				}
				if(allowExceptions) {
					throw new LicenseException(type, instance, "Your license is invalid");
				}
				return null;
			}

			// try the new authentication...
			authorized = true;
			try
			{
				// temporarily store the authentication information
				// prepare the data
				Aid dataobj = new Aid();
				dataobj.a = 52795;
				dataobj.b = 100;
				dataobj.g = 7634;
				dataobj.d = 100;
				dataobj.pid = "VECLIENT1.0";
				dataobj.reg = "Software\\Example Labs\\VoiceElementsClient\\";

				// allocate a named data slot and store the information in it
				Thread.AllocateNamedDataSlot("TalviriaAidData");
				LocalDataStoreSlot dataslot = Thread.GetNamedDataSlot("TalviriaAidData");
				// The data is attached to the current thread's slot before Authorize runs.
				Thread.SetData(dataslot, dataobj);

				AuthSec.LogMessage += new AuthSec.LogMessageDel(AuthSec_LogMessage);
				AuthSec.Authorize();
				authorized = false;
			}
			catch (Exception)
			{
				// do nothing...
			}
			if(!authorized) {
				License lic = new DesigntimeRegistryLicense(type);
				// Saving the key in the context gives later runtime requests a non-null saved key.
				context.SetSavedLicenseKey(type, lic.LicenseKey);
				return lic;
			}

			// As in the runtime branch, allowExceptions decides between throwing LicenseException
			// and returning null.
			if(allowExceptions) {
				throw new LicenseException(type, instance, "Your license is invalid");
			}
			return null;
		}

		private void AuthSec_LogMessage(string msg)
		{
			// do nothing...
		}
	}
}
