/*
 * Sealed, serializable subtype that adds nothing to RequestCreateSettings; only its type tells it
 * apart.
 */
using System;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public sealed class InquiryProcessingOfChiefSettings: RequestCreateSettings
    {

    }    
}
