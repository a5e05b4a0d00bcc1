using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Collections;
using System.ComponentModel;

namespace Briderix.Mail
{
	/// <summary>
	/// Encapsulates a list of parts. The generic parameter is used to filter the results.
	/// i.e. List.Parts would give you all of the parts, while List.Parts&lt;Attachment&gt;&gt;
	/// would filter the results only to show attachments.
	/// </summary>
	public class PartCollection<T> : List<T> where T : Resource
	{
		/// <summary>
		/// All edits go through this container as well as the local list, so the filtered view and
		/// the message stay in step.
		/// </summary>
		internal MultipartContent ParentContent;

		internal PartCollection(MultipartContent parent)
			: base()
		{
			this.ParentContent = parent;
			// Only exact matches of T are taken, nested parts included, so a subclass of T never
			// shows up here.
			foreach (Part part in ParentContent.Filter(typeof(T), true, false))
				base.Add(part as T);
		}

		/// <summary>
		/// Add a part
		/// </summary>
		/// <param name="part">The part to add</param>
		public void Add(T part)
		{
			// The parent is updated before the local list, so a part rejected there never appears
			// in this view.
			this.ParentContent.Add((Part)(object)part);
			base.Add(part);
		}

		/// <summary>
		/// Add a collection of parts
		/// </summary>
		/// <param name="collection">The collection of parts to add</param>
		public void AddRange(IEnumerable<T> collection)
		{
			foreach (T part in collection)
				this.ParentContent.Add((Part)(object)part);

			// The sequence is enumerated twice, so a one-shot enumerable adds parts to the parent
			// but leaves this list empty.
			base.AddRange(collection);
		}

		/// <summary>
		/// This type does not support inserts, use 'Add' instead
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public new void Insert(int index, T part)
		{
			// Parts are appended to the parent, so a positional insert here could not keep both
			// lists in the same order.
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Remove a part
		/// </summary>
		public new bool Remove(T part)
		{
			this.FindRemove(part, ParentContent);
			return base.Remove(part);
		}

		/// <summary>
		/// Walks into nested multiparts before removing at this level, so a part is removed
		/// wherever it sits in the tree.
		/// </summary>
		private void FindRemove(T item, MultipartContent parts)
		{
			foreach (Part i in parts)
			{
				if (i is Multipart)
					FindRemove(item, (i as Multipart).Parts);
			}
			parts.Remove((Part)(object)item);
		}

		/// <summary>
		/// Remove a part by index
		/// </summary>
		/// <param name="index">The index of the part to remove</param>
		public new void RemoveAt(int index)
		{
			Resource item = base[index];
			this.FindRemove((T)item, ParentContent);
			base.RemoveAt(index);
		}
	}

	/// <summary>
	/// Encapsulates the main properties and methods required for working with Multipart email messages
	/// </summary>
	public class MultipartContent : List<Part>, System.ICloneable
	{
		private string text;

		/// <summary>
		/// Builds a new instance
		/// </summary>
		public MultipartContent()
			: base()
		{
			// Starts empty rather than null so callers can read Text without a check.
			this.Text = string.Empty;
		}

		/// <summary>
		/// Clone this instance including multipart/alternative and multipart/mixed methods
		/// </summary>
		public object Clone()
		{
			MultipartContent result = new MultipartContent();
			result.Text = this.Text;

			// Each part is cloned, so the copy shares no part objects with this instance.
			foreach (Part item in this)
				result.Add(item.Clone() as Part);

			return result;
		}

		/// <summary>
		/// Filter the list by a content part
		/// </summary>
		public ReadOnlyCollection<Part> Filter(Type type, bool recurse, bool includeSubClasses)
		{
			List<Part> results = new List<Part>();

			foreach (Part item in this)
			{
				// Exact type match unless includeSubClasses is set.
				if (item.GetType() == type
						|| (includeSubClasses && item.GetType().IsSubclassOf(type)))
				{
					results.Add(item);
				}

				// A nested multipart or message part is searched after it is tested itself, so
				// parents come before their children.
				if (item is Multipart)
				{
					if (recurse)
						results.AddRange((item as Multipart).Parts.Filter(type, recurse, includeSubClasses));
				}
				else if (item is Messagepart)
				{ 
					if (recurse)
						results.AddRange((item as Messagepart).Content.Parts.Filter(type, recurse, includeSubClasses));
				}
			}

			return results.AsReadOnly();
		}

		/// <summary>
		/// Get or set the text content
		/// </summary>
		public string Text
		{
			get { return this.text; }
			set { this.text = value; }
		}

		/// <summary>
		/// Convert this instance to a string
		/// </summary>
		public string ToString(bool includeHeaders, MailMessage baseMessage)
		{
			StringBuilder sb = new StringBuilder();

			if (!string.IsNullOrEmpty(this.Text))
				sb.Append(Text);

			for (int i = 0; i < this.Count; i++)
			{
				string index;
				if (baseMessage != null)
					index = GetPartNumber(baseMessage, this[i]);
				else
					index = (i + 1).ToString();

				string item;
				item = "-- Part " + index + " ";
				// Pads the header line to 76 characters; an index longer than about 66 characters
				// makes the count negative and throws.
				item += new string('-', 76 - item.Length);

				sb.AppendLine(item);

				sb.AppendLine(this[i].ToString(false, includeHeaders, baseMessage));
			}

			return sb.ToString();
		}

		private string GetPartNumber(Multipart parent, Part target)
		{
			for (int i = 0; i < parent.Parts.Count; i++)
			{
				if (parent.Parts[i] == target)
					return (i + 1).ToString();
				else if (parent.Parts[i] is Multipart)
				{
					string f = GetPartNumber(parent.Parts[i] as Multipart, target);
					if (!string.IsNullOrEmpty(f))
						return (i + 1) + "." + f;
				}
				else if (parent.Parts[i] is Messagepart)
				{
					string f = GetPartNumber((parent.Parts[i] as Messagepart).Content, target);
					if (!string.IsNullOrEmpty(f))
						return (i + 1) + "." + f;
				}
			}
			// Null means the target is not under this parent, which lets the caller skip the
			// branch.
			return null;
		}

	}
}
