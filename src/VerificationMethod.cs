using System;

namespace com.calranix.api
{
    /// <summary>
    /// Verification Method Type
    /// </summary>
    public enum VerificationMethod
    {
        /// <summary>
        /// Values follow position, from UNDEFINED as 0 to NOT_REQUIRED as 5.
        /// </summary>
        UNDEFINED,
        SIGNATURE,
        PIN,
        PIN_SIGNATURE,
        FAILED,
        NOT_REQUIRED
    }

}
