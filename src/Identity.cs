/*
 * Holds a Guid fixed at construction and exposes it read-only as Id.
 */
using System;

namespace SybeVan.ImageManager.Common
{
	public class Identity
	{
		public Identity(Guid id)
		{
			this.id = id;
		}

		private readonly Guid id;
		public Guid Id { get { return id; } }
	}
}
