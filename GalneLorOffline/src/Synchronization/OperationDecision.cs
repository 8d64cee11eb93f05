using System;

namespace GalneLor.Offline.Synchronization
{
	/// <summary>
	/// Both flags start false and Reset returns them there.
	/// </summary>
	public class OperationDecision
	{
		public bool Operate;
		public bool Apply;

		public void Reset()
		{
			this.Operate = false;
			this.Apply = false;
		}

		public OperationDecision()
		{
			this.Operate = false;
			this.Apply = false;
		}
	}
	public class ElementSynchronizerResult
	{
		/// <summary>
		/// The path of the file or directory
		/// </summary>
		public String RelativePath
		{
			get;
			set;
		}

		/// <summary>
		/// True if the sync was performed successfully
		/// </summary>
		public bool IsSuccessful
		{
			get
			{
				// A conflict alone makes the result unsuccessful even when IsUnresolvable is
				// false; both must be clear to count as success.
				if (ConflictObject == null && !IsUnresolvable)
					return true;
				else
					return false;
			}
		}

		/// <summary>
		/// True iff the sync has failed and there is no known way to fix it
		/// </summary>
		public bool IsUnresolvable
		{
			get;
			set;
		}

		/// <summary>
		/// The conflict, if one is present
		/// </summary>
		public ConflictObject ConflictObject
		{
			get;
			set;
		}

		/// <summary>
		/// The exception that was returned by the server on the perform operation
		/// </summary>
		public Common.ServerExceptionType ServerExceptionType
		{
			get;
			set;
		}

		/// <summary>
		/// With only a path, no conflict and not unresolvable, the result counts as successful.
		/// </summary>
		public ElementSynchronizerResult(String path)
		{
			RelativePath = path;
		}

		/// <summary>
		/// Passing false marks the result unresolvable; true leaves no conflict, so it counts as
		/// successful.
		/// </summary>
		public ElementSynchronizerResult(String path, bool successful)
		{
			RelativePath = path;
			IsUnresolvable = !successful;
		}

		public ElementSynchronizerResult(String path, ConflictObject conflict)
		{
			RelativePath = path;
			this.ConflictObject = conflict;
		}

		/// <summary>
		/// Any server exception marks the result unresolvable, so IsSuccessful is false here
		/// regardless of conflict.
		/// </summary>
		public ElementSynchronizerResult(String path, Common.ServerExceptionType serverExceptionType)
		{
			RelativePath = path;
			this.ServerExceptionType = serverExceptionType;
			IsUnresolvable = true;
		}
	}
}
