/*
 * Declares ten contract event kinds, from an offer through acceptance to completion, failure,
 * expiry or withdrawal.
 */
using UnityEngine;

namespace RPAxe.Contracts
{
    public enum ContractEventType
    {
        Offered,
        Accepted,
        Completed,
        Failed,
        Cancelled,
        Finished,
        Declined,
        DeadlineExpired,
        OfferExpired,
        Withdrawn
    }
}
