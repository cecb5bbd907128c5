/*
 * Async read of every active special price type as a list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface ISpecialPriceTypeRepository
{
    Task<List<SpecialPriceType>> GetAllActiveAsync();
}
