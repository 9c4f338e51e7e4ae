/*
 * Wraps the native libFLAC library through P/Invoke to write 16-bit FLAC files and to change tags
 * in existing ones. Encoding runs in a fixed order: Open, then any number of WriteAudio calls,
 * then Close. Open creates the encoder handle and two metadata blocks and keeps them in instance
 * fields until Close finishes the stream and frees all three. WriteAudio turns little-endian byte
 * pairs into interleaved int samples for the encoder. UpdateTags works apart from the encoder: it
 * walks a file's metadata blocks with a simple iterator and writes back an edited Vorbis comment
 * block.
 */
using System.Runtime.InteropServices;
using System;
using System.Text;

namespace RennoBex
{
    public class FlacEnc
    {
        /// <summary>
        /// Every import below loads this library by name and uses the cdecl convention from the
        /// next constant.
        /// </summary>
        internal const string DllName = "libFlac.dll";
        internal const CallingConvention libFLACCallingConvention = CallingConvention.Cdecl;

        /// <summary>
        /// These numbers match the native metadata block types. They are passed to
        /// FLAC__metadata_object_new and compared with the result of
        /// FLAC__metadata_simple_iterator_get_block_type in UpdateTags.
        /// </summary>
        internal enum FLAC__MetadataType
        {
            FLAC__METADATA_TYPE_STREAMINFO = 0,
            FLAC__METADATA_TYPE_PADDING = 1,
            FLAC__METADATA_TYPE_APPLICATION = 2,
            FLAC__METADATA_TYPE_SEEKTABLE = 3,
            FLAC__METADATA_TYPE_VORBIS_COMMENT = 4,
            FLAC__METADATA_TYPE_CUESHEET = 5,
            FLAC__METADATA_TYPE_PICTURE = 6,
            FLAC__METADATA_TYPE_UNDEFINED = 7,
            FLAC__MAX_METADATA_TYPE = 126
        }

        /// <summary>
        /// Explicit offsets fix where each field sits, so the struct can be read and written
        /// through pointers the native library returns; Open sets length through such a pointer.
        /// Only the stream info form of the block data is mapped, and it starts at offset 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [Serializable]
        internal struct FLAC__StreamMetadata
        {
            [FieldOffset(0)]
            internal FLAC__MetadataType type;
            [FieldOffset(4)]
            internal int is_last;
            [FieldOffset(8)]
            internal uint length;
            [FieldOffset(16)]
            internal FLAC__StreamMetadata_StreamInfo stream_info;
        };

        /// <summary>
        /// The fixed buffer keeps the 16 checksum bytes inline in the struct rather than behind a
        /// reference.
        /// </summary>
        [Serializable]
        internal unsafe struct FLAC__StreamMetadata_StreamInfo
        {
            internal int min_blocksize, max_blocksize;
            internal int min_framesize, max_framesize;
            internal int sample_rate;
            internal int channels;
            internal int bits_per_sample;
            internal long total_samples;
            internal fixed byte md5sum[16];    // FLAC__StreamMetadata.STREAMINFO.md5sum
        };

        /// <summary>
        /// This struct is passed by value to the comment functions. The string is marshaled as a
        /// UTF-8 pointer, so length must be its UTF-8 byte count, as UpdateTags computes it, not
        /// its char count.
        /// </summary>
        [Serializable]
        internal struct FLAC__StreamMetadata_VorbisComment_Entry
        {
            internal uint length;
            [MarshalAs(UnmanagedType.LPUTF8Str)]
            internal string entry;
        };

        /// <summary>
        /// Returned by FLAC__stream_encoder_get_state; WriteAudio puts the member name into its
        /// exception text.
        /// </summary>
        internal enum FLAC__StreamEncoderState
        {
            FLAC__STREAM_ENCODER_OK = 0,
            FLAC__STREAM_ENCODER_UNINITIALIZED = 1,
            FLAC__STREAM_ENCODER_OGG_ERROR = 2,
            FLAC__STREAM_ENCODER_VERIFY_DECODER_ERROR = 3,
            FLAC__STREAM_ENCODER_VERIFY_MISMATCH_IN_AUDIO_DATA = 4,
            FLAC__STREAM_ENCODER_CLIENT_ERROR = 5,
            FLAC__STREAM_ENCODER_IO_ERROR = 6,
            FLAC__STREAM_ENCODER_FRAMING_ERROR = 7,
            FLAC__STREAM_ENCODER_MEMORY_ALLOCATION_ERROR = 8
        }

        /// <summary>
        /// Creates the native encoder handle that every encoder call below takes. Close releases it
        /// with FLAC__stream_encoder_delete.
        /// </summary>
        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_new")]
        internal static extern IntPtr FLAC__stream_encoder_new();

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_delete")]
        internal static extern void FLAC__stream_encoder_delete(IntPtr encoder);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_set_channels")]
        internal static extern Int32 FLAC__stream_encoder_set_channels(IntPtr encoder, UInt32 value);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_set_bits_per_sample")]
        internal static extern Int32 FLAC__stream_encoder_set_bits_per_sample(IntPtr encoder, UInt32 value);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_set_sample_rate")]
        internal static extern Int32 FLAC__stream_encoder_set_sample_rate(IntPtr encoder, UInt32 value);

        /// <summary>
        /// buffer holds frames times channel count ints, interleaved by channel; samples counts
        /// frames, not ints.
        /// </summary>
        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_process_interleaved")]
        internal unsafe static extern Int32 FLAC__stream_encoder_process_interleaved(IntPtr encoder, int* buffer, UInt32 samples);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_finish")]
        internal static extern Int32 FLAC__stream_encoder_finish(IntPtr encoder);

        /// <summary>
        /// Returns an init status where 0 means success, unlike the setters, which return 1 for
        /// success. The two IntPtr arguments are a progress callback and its client data.
        /// </summary>
        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_init_file")]
        private static extern Int32 FLAC__stream_encoder_init_file(IntPtr encoder, [MarshalAs(UnmanagedType.LPStr)] string fileName, IntPtr callback, IntPtr data);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_get_state")]
        internal static extern FLAC__StreamEncoderState FLAC__stream_encoder_get_state(IntPtr encoder);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_object_new")]
        internal unsafe static extern FLAC__StreamMetadata* FLAC__metadata_object_new(FLAC__MetadataType type);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_object_delete")]
        internal unsafe static extern void FLAC__metadata_object_delete(FLAC__StreamMetadata* mdo);

        /// <summary>
        /// libFLAC keeps pointers to the blocks rather than copying them, so the blocks must stay
        /// allocated until the encoder is finished. Close frees them only after finish.
        /// </summary>
        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__stream_encoder_set_metadata")]
        internal unsafe static extern Int32 FLAC__stream_encoder_set_metadata(IntPtr encoder, FLAC__StreamMetadata** metadata, Int32 num_blocks);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_object_vorbiscomment_append_comment")]
        internal unsafe static extern Int32 FLAC__metadata_object_vorbiscomment_append_comment(FLAC__StreamMetadata* stm, FLAC__StreamMetadata_VorbisComment_Entry entry, bool copy);

        /// <summary>
        /// With all set to true, the first entry whose field name matches is replaced and later
        /// matches are removed; if nothing matches, the entry is appended. With copy set to true,
        /// the library keeps its own copy, so the marshaled UTF-8 buffer may be freed after the
        /// call.
        /// </summary>
        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_object_vorbiscomment_replace_comment")]
        internal unsafe static extern Int32 FLAC__metadata_object_vorbiscomment_replace_comment(FLAC__StreamMetadata* stm, FLAC__StreamMetadata_VorbisComment_Entry entry, bool all, bool copy );

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_simple_iterator_new")]
        internal static extern IntPtr FLAC__metadata_simple_iterator_new();

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_simple_iterator_init")]
        internal static extern bool FLAC__metadata_simple_iterator_init(IntPtr iterator, string filename, bool read_only, bool preserve_file_stats);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_simple_iterator_is_writable")]
        internal static extern bool FLAC__metadata_simple_iterator_is_writable(IntPtr iterator);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_simple_iterator_next")]
        internal static extern bool FLAC__metadata_simple_iterator_next(IntPtr iterator);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_simple_iterator_get_block_type")]
        internal unsafe static extern FLAC__MetadataType FLAC__metadata_simple_iterator_get_block_type(IntPtr iterator);

        /// <summary>
        /// Returns a new copy of the current block, which the caller owns and must free with
        /// FLAC__metadata_object_delete.
        /// </summary>
        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_simple_iterator_get_block")]
        internal unsafe static extern FLAC__StreamMetadata* FLAC__metadata_simple_iterator_get_block(IntPtr iterator);

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_simple_iterator_set_block")]
        internal unsafe static extern bool FLAC__metadata_simple_iterator_set_block(IntPtr iterator, FLAC__StreamMetadata* block, bool use_padding );

        [DllImport(DllName, CallingConvention = libFLACCallingConvention, EntryPoint = "FLAC__metadata_simple_iterator_delete")]
        internal static extern void FLAC__metadata_simple_iterator_delete(IntPtr iterator);


        /// <summary>
        /// Replaces or adds each tag in the Vorbis comment block of an existing file, keeping the
        /// file's stats. The iterator and the block copy are deleted whether or not every step
        /// succeeds.
        /// </summary>
        public unsafe void UpdateTags(string fileName, string[] tags)
        {

            IntPtr iterator = FLAC__metadata_simple_iterator_new();
            // Starts as null so that the finally block frees the block copy only once it exists.
            FLAC__StreamMetadata* tagsBlock = null;
            try
            {
                // The iterator opens the file for writing (read_only false) and keeps its stats.
                // is_writable then confirms that the file can really be changed.
                if(!FLAC__metadata_simple_iterator_init(iterator, fileName, false, true))
                {
                    throw new Exception("failed to init flac iterator");
                }
                if(!FLAC__metadata_simple_iterator_is_writable(iterator))
                {
                    throw new Exception("Flac file not writable");
                }

                // next is called before the type test, so the first block, which is STREAMINFO in
                // a valid file, is never checked. Reaching the last block without finding a Vorbis
                // comment throws.
                do
                {
                    if(!FLAC__metadata_simple_iterator_next(iterator))
                    {
                        throw new Exception("cant find flac tags");
                    }
                }
                while(FLAC__metadata_simple_iterator_get_block_type(iterator) != FLAC__MetadataType.FLAC__METADATA_TYPE_VORBIS_COMMENT);


                // All edits happen on this copy; nothing reaches the file until set_block runs.
                tagsBlock = FLAC__metadata_simple_iterator_get_block(iterator);
                FLAC__StreamMetadata_VorbisComment_Entry entry = new FLAC__StreamMetadata_VorbisComment_Entry();

                // Each tag is a whole FIELD=value string. For example, if the block holds two
                // ARTIST entries, replacing with ARTIST=X leaves a single ARTIST=X entry, while a
                // TITLE tag with no match is appended.
                foreach (string tag in tags)
                {
                    entry.length = (uint)Encoding.UTF8.GetByteCount(tag);
                    entry.entry = tag;
                    if (FLAC__metadata_object_vorbiscomment_replace_comment(tagsBlock, entry, true, true) != 1)
                    {
                        throw new Exception("Failed to append tag to flac file");
                    }
                }

                // Writes the edited block back into the file, using padding if the new block is
                // larger.
                if(!FLAC__metadata_simple_iterator_set_block(iterator, tagsBlock, true))
                {
                    throw new Exception("Failed to set meta data");
                }
            }
            finally
            {
                if (tagsBlock != null)
                    FLAC__metadata_object_delete(tagsBlock);
                FLAC__metadata_simple_iterator_delete(iterator);
            }


        }



        /// <summary>
        /// Native encoder handle created by Open and used by WriteAudio and Close; it is zero until
        /// Open runs.
        /// </summary>
        private IntPtr encoder;

        /// <summary>
        /// Set by Open; WriteAudio divides the sample count by it to get the number of frames.
        /// </summary>
        private uint channelCount ;

         /// <summary>
         /// Metadata blocks handed to the encoder in Open. They are held here because the encoder
         /// points at them until Close frees them after finish.
         /// </summary>
         unsafe FLAC__StreamMetadata* padding;

         unsafe FLAC__StreamMetadata* tagObject;

        /// <summary>
        /// Encodes a buffer of interleaved 16-bit little-endian PCM and must be called between Open
        /// and Close. For example, with two channels, 8 bytes give 4 samples and 2 frames.
        /// </summary>
        public unsafe void WriteAudio(byte[] audioData16)
        {

            // Integer division drops a trailing odd byte.
            var samples = (UInt32)(audioData16.Length / 2);


            // libFLAC takes 32-bit samples, so a temporary int array is pinned here. It stays
            // pinned until the block ends, after the encoder has consumed it.
            fixed (int* pAudioData = new int[samples])
            {
                // Each pair is low byte then high byte, and the Int16 cast sign-extends the
                // result. Bytes 0x34, 0x12 give 0x1234, which is 4660; bytes 0xFF, 0xFF give
                // 0xFFFF, which becomes -1.
                for(UInt32 i=0;i< samples;i++)
                {
                    *(pAudioData + i) = (Int16)((audioData16[(2 * i) + 1] << 8) | audioData16[(2 * i)]);
                }
                // The frame count is samples / channelCount, so with 2 channels and 4 samples the
                // encoder reads 2 frames.
                if (FLAC__stream_encoder_process_interleaved(encoder, pAudioData, samples / channelCount) != 1)
                {
                    // The state shows which encoder stage failed and is included in the message.
                    var state = FLAC__stream_encoder_get_state(encoder);
                    throw new Exception($"Failed to write audio to flac file - {state}");
                }
            }

        }

        public unsafe void Close()
        {

            // Finishing flushes the last frames and rewrites STREAMINFO. The encoder and metadata
            // are freed whether or not it succeeds.
            try
            {
                if (FLAC__stream_encoder_finish(encoder) != 1)
                {
                    throw new Exception("Failed to close flac file");
                }
            }
            finally
            {
                FLAC__stream_encoder_delete(encoder);
                FLAC__metadata_object_delete(tagObject);
                FLAC__metadata_object_delete(padding);
            }


        }

        /// <summary>
        /// Creates and configures the encoder for 16-bit samples at rate fs with nchan channels,
        /// then creates the output file. Every setter and set_metadata must run before init_file,
        /// because libFLAC accepts settings only on an encoder that is not yet initialised.
        /// </summary>
        public unsafe void Open(string filePath, uint fs, uint nchan)
        {

            this.channelCount = nchan;

            encoder = FLAC__stream_encoder_new()  ;

            if (FLAC__stream_encoder_set_sample_rate(encoder, fs) != 1 ||
                  FLAC__stream_encoder_set_channels(encoder, nchan) != 1 ||
                  FLAC__stream_encoder_set_bits_per_sample(encoder, 16) != 1)
            {
                throw new Exception("Failed to set flac paramaeters");
            }

            // The blocks are written after STREAMINFO in array order: comments first, then
            // padding.
            FLAC__StreamMetadata** blocks = stackalloc FLAC__StreamMetadata*[4];
            int numBlocks = 0;

            // Created empty, so the new file starts with a Vorbis comment block that UpdateTags
            // can later find and edit.
            tagObject = FLAC__metadata_object_new(FLAC__MetadataType.FLAC__METADATA_TYPE_VORBIS_COMMENT);
            padding = FLAC__metadata_object_new(FLAC__MetadataType.FLAC__METADATA_TYPE_PADDING);

            // 10<<10 is 10240 bytes of padding. This gives set_block in UpdateTags room to grow
            // the comment block in place.
            padding->length = 10<<10;
            blocks[numBlocks++] = tagObject;
            blocks[numBlocks++] = padding;

            if (FLAC__stream_encoder_set_metadata(encoder, blocks, numBlocks) != 1)
            {
                throw new Exception("Failed to write tags to flac file");
            }

            // The path is marshaled as an ANSI string, and zero callback and data pointers mean no
            // progress reports.
            if (FLAC__stream_encoder_init_file(encoder, filePath, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new Exception("Failed initialise flac file");
            }
        }

    }

}
