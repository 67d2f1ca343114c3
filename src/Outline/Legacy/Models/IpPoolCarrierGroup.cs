/*
 * Lists the carrier groups an IP pool can belong to; Default is the zero value.
 */
namespace Outline.Legacy.Models;

public enum IpPoolCarrierGroup
{
    Default,
    Telecom,
    Unicom,
    Mobile
}
