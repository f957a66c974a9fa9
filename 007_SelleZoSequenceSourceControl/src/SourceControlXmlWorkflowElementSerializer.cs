/*
 * Serializes workflow element collections for source control, changing which collections have
 * their items written.
 */
namespace SelleZo.Sequence.SourceControl
{
	using System.Xml;

	using SelleZo.Sequence.Forms;
	using SelleZo.Sequence.Internal;
	using SelleZo.Sequence.Serialization;

	internal class SourceControlXmlWorkflowElementSerializer : XmlWorkflowElementSerializerInternal
	{
		protected override void SerializeCollection(XmlWriter writer, System.Type type, object value)
		{
			// A persisted collection writes nothing when the options exclude persisted objects.
			if (!(value is IPersistedWorkflowElementCollection && this.Options.ExcludePersistedObjects))
			{
				// Form and activity collections are never expanded here, so their items stay out
				// of the element's XML.
				if (!(value is FormCollection || value is ActivityCollection))
				{
					string comparerType;
					if (this.TryGetEqualityComparer(value, out comparerType))
					{
						// This attribute must be written before any items are serialized, because
						// XmlWriter accepts attributes only before child content.
						writer.WriteAttributeString("equalityComparer", comparerType);
					}
					var collection = (IWorkflowElementCollection)value;
					// An unloaded collection is skipped only when SkipNotLoadedItems is set;
					// otherwise it is loaded first so that its items can be written.
					if (!this.Options.SkipNotLoadedItems || collection.IsLoaded)
					{
						if (!collection.IsLoaded)
						{
							collection.Load();
						}
						foreach (WorkflowElement item in (System.Collections.IEnumerable)collection)
						{
							this.Serialize(writer, item);
						}
					}
				}
			}
		}

	}
}
