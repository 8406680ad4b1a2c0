/*
 * Declares two internal structs of Int32 fields: a header holding counts, sizes and reserved
 * slots, and an index entry holding offset, length and comment offset.
 */
using System;


namespace VoiceElements.Common
{
	#region "Structs"
		internal struct IndexedFileLayout
		{
			internal Int32 MaxEntries;
			internal Int32 SamplingRate;
			internal Int32 PromptsUsed;
			internal Int32 reserved;
			internal Int32 BytesUsedInFile;
			internal Int32 reserved1;
		}
		internal struct IndexEntryLayout
		{
			internal Int32 Offset;
			internal Int32 Length;
			internal Int32 CommentOffset;
		}
		#endregion

	}
