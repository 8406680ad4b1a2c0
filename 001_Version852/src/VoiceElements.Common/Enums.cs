namespace VoiceElements.Common
   {
	   //----------------------------------------------------------------------------
	   //-------------------------- Conferencing ------------------------------------
	   //----------------------------------------------------------------------------

	   /// <summary>
	   /// Interface for monitoring changes on a property
	   /// </summary>
	   public interface IObjectMonitor
	   {
		   /// <summary>
		   /// Notifies listener of the prop values
		   /// </summary>
		   /// <param name="obj">Notifying object</param>
		   /// <param name="prop">changed property name</param>
		   void PropertyChanged(object obj, string prop);
	   }

	   /// <summary>
	   /// Method for monitoring state changes on the voice channel.
	   /// </summary>
	   /// <param name="newState">New voice channel state.</param>
	   public delegate void StateChanged(State newState);
   }
