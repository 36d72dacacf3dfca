/*
 * Abstract base for models: a title, an unserialized visual size, and the concrete runtime type
 * cached once at construction.
 */
using System;

namespace BraneBex.QuestDrop
{
	public abstract class BaseModel
	{
		public string title;
		[NonSerialized]public float visualSize;

		public BaseModel()
		{
			cachedType = GetType();
		}

		public Type cachedType { get; private set; }
	}
}
