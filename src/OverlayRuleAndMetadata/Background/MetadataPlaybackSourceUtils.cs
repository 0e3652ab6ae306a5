/*
 * Looks up playback metadata on a MetadataPlaybackSource by time. GetMetadata returns whatever
 * record the source holds at the given time. GetFrameBaseMetadata accepts only records whose
 * content parses into a frame record. When the record at the requested time is not one, it steps
 * forward with GetNext for a short window. It returns null when no frame record is found there.
 */
using System;
using VideoOS.Platform.Data;
using System.Linq;
using EVNORO.Utility.Helper;

namespace OverlayRuleAndMetadata.Background
{
    internal class MetadataPlaybackSourceUtils
    {
        public static MetadataPlaybackData GetMetadata(MetadataPlaybackSource playbacksource, DateTime dateTime)
        {
            return playbacksource.Get(dateTime);
        }

        /// <summary>
        /// Returns null for a null source, for a null record at dateTime, and when the scan finds
        /// nothing. A frame record at dateTime is returned as is. Otherwise the scan walks forward
        /// with GetNext. It stops at the first frame record, at a null record, or at a record
        /// without NextDateTime. It also stops once a record's NextDateTime lies past dateTime +
        /// 100 ms. For example, with a request at .000 and a NextDateTime of .040, the scan steps
        /// on. A later record whose NextDateTime is .120 is still checked, but the scan ends after
        /// it.
        /// </summary>
        public static MetadataPlaybackData GetFrameBaseMetadata(MetadataPlaybackSource playbacksource, DateTime dateTime)
        {
            var retryCount = 0;
            if (playbacksource == null)
            {
                return null;
            }
            var metadata = playbacksource.Get(dateTime);
            retryCount++;
            if (IsReachEndMetadata(metadata))
            {
                return null;
            }
            if (IsFrameBaseMetadata(metadata))
            {
                return metadata;
            }
            // Without a following record within the window below there is nothing to step to, so
            // the forward scan is skipped.
            if (metadata.NextDateTime.HasValue == false || metadata.NextDateTime > dateTime.AddMilliseconds(100))
            {
                return null;
            }

            // The scan window is fixed to the requested time, not to each visited record, so the
            // walk cannot drift further than 100 ms.
            var maxDateTime = dateTime.AddMilliseconds(100);
            do
            {
                metadata = playbacksource.GetNext();
                retryCount++;
                if (IsReachEndMetadata(metadata))
                {
                    break;
                }
                if (IsFrameBaseMetadata(metadata))
                {
                    return metadata;
                }
                if (metadata.NextDateTime.HasValue == false)
                {
                    break;
                }
                if (metadata.NextDateTime > maxDateTime)
                {
                    break;
                }
            } while (true);
            return null;
        }

        /// <summary>
        /// A null record from Get or GetNext marks the end of the stream.
        /// </summary>
        private static bool IsReachEndMetadata(MetadataPlaybackData meta)
        {
            return meta == null;
        }

        /// <summary>
        /// Only a record that VcaPacket parses into a MetaData (frame) record counts as a frame record;
        /// an empty metadata string is rejected before parsing.
        /// </summary>
        private static bool IsFrameBaseMetadata(MetadataPlaybackData meta)
        {
            var xmlString = meta.Content.GetMetadataString();
            if (string.IsNullOrEmpty(xmlString))
            {
                return false;
            }
            return new VcaPacket(xmlString).Events.Any(data => data.Type == ContentType.MetaData);
        }
    }
}
