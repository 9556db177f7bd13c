/*
 * Response to confirming a basket benefit redemption; adds nothing to
 * DefaultResponse<List<string>>.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.VelreNex
{
    public class ApiBasketConfirmRedeemBenefitResponse : DefaultResponse<List<string>>
    {
    }
}
