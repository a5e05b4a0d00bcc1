#region Using Directives

using System;

#endregion

namespace Briderix
{
	/// <summary>
	/// Defines metadata for the object that raised the <see cref="ComponentBase.UserState"/> event.
	/// </summary>
	public class UserStateEventArgs : EventArgs
	{
		/// <summary>
		/// Internal, so only the library raises this event. Both values are stored as given and may
		/// be null.
		/// </summary>
		internal UserStateEventArgs(String message, Object userState)
		{
			this.Message = message;
			this.UserState = userState;
		}

		/// <summary>
		/// Gets the message marshaled from the user thread.
		/// </summary>
		public System.String Message { get; private set; }
		/// <summary>
		/// Gets the user state object marshaled from the user thread.
		/// </summary>
		public System.Object UserState { get; private set; }
	}
	/// <summary>
	/// Defines metadata for the object that raised the <see cref="ComponentBase.Error"/> event.
	/// </summary>
	public class ErrorEventArgs : EventArgs
	{
		private Exception exception;
		/// <summary>
		/// Initializes a new instance of the <see cref="ErrorEventArgs"/> class.
		/// </summary>
		/// <param name="exception">The exception.</param>
		public ErrorEventArgs(Exception exception)
		{
			// Stored as given. GetException returns this same instance, which is null if Marshal
			// was passed null.
			this.exception = exception;
		}

		/// <summary>
		/// Function for getting the <see cref="Exception"/> object that was marshaled from a worker thread.
		/// </summary>
		/// <returns>The <see cref="Exception"/> object that was marshaled from a worker thread.</returns>
		public Exception GetException()
		{
			return this.exception;
		}
	}
}
