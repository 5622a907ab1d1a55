/*
 * Gives each message kind a four-character code through CodeAttr. A letter prefix groups related
 * messages. In every request and response pair listed, the request code ends in 0 and its response
 * in 1; for example, SaleRequest is F000 and SaleResponse is F001.
 */
namespace com.calranix.api
{
    public enum Code
    {
        /// <summary>
        /// Integer values come from position, so CommandRequest is 0 and default(Code) is this
        /// member, not Unknown. Inserting a member anywhere shifts the value of every later one.
        /// </summary>
        [CodeAttr("C000")]
        CommandRequest,
        [CodeAttr("C001")]
        CommandResponse,
        [CodeAttr("I000")]
        InitialisationRequest,
        [CodeAttr("I001")]
        InitialisationResponse,
        [CodeAttr("I010")]
        IdleStateRequest,
        [CodeAttr("I011")]
        IdleStateResponse,
        [CodeAttr("F000")]
        SaleRequest,
        [CodeAttr("F001")]
        SaleResponse,
        [CodeAttr("F010")]
        RefundRequest,
        [CodeAttr("F011")]
        RefundResponse,
        [CodeAttr("F020")]
        SaleReversalRequest,
        [CodeAttr("F021")]
        SaleReversalResponse,
        [CodeAttr("F030")]
        RefundReversalRequest,
        [CodeAttr("F031")]
        RefundReversalResponse,
        [CodeAttr("F060")]
        FinancialInitialisationRequest,
        [CodeAttr("F061")]
        FinancialInitialisationResponse,
        [CodeAttr("F070")]
        RecoverLostTransactionRequest,
        [CodeAttr("F071")]
        RecoverLostTransactionResponse,
        [CodeAttr("F080")]
        CardTokenizationRequest,
        [CodeAttr("F081")]
        CardTokenizationResponse,
        [CodeAttr("H000")]
        ConnectRequest,
        [CodeAttr("H001")]
        ConnectResponse,
        [CodeAttr("H010")]
        SendRequest,
        [CodeAttr("H011")]
        SendResponse,
        [CodeAttr("H020")]
        ReceiveRequest,
        [CodeAttr("H021")]
        ReceiveResponse,
        [CodeAttr("H030")]
        DisconnectRequest,
        [CodeAttr("H031")]
        DisconnectResponse,
        /// <summary>
        /// PostRequest has no matching response member, unlike the other requests here.
        /// </summary>
        [CodeAttr("H040")]
        PostRequest,
        /// <summary>
        /// EventInfoResponse has no request partner; its R001 code sits beside the R010 and R020
        /// pairs.
        /// </summary>
        [CodeAttr("R001")]
        EventInfoResponse,
        [CodeAttr("R010")]
        SignatureRequiredRequest,
        [CodeAttr("R011")]
        SignatureRequiredResponse,
        [CodeAttr("R020")]
        SharedSecretChallengeRequest,
        [CodeAttr("R021")]
        SharedSecretChallengeResponse,
        [CodeAttr("L000")]
        SetLogLevelRequest,
        [CodeAttr("L001")]
        SetLogLevelResponse,
        [CodeAttr("L010")]
        ResetLogInfoRequest,
        [CodeAttr("L011")]
        ResetLogInfoResponse,
        [CodeAttr("L020")]
        GetLogInfoRequest,
        [CodeAttr("L021")]
        GetLogInfoResponse,
        /// <summary>
        /// Unknown sits last, taking value 40 by position, with an empty code string.
        /// </summary>
        [CodeAttr("")]
        Unknown
    }
}
