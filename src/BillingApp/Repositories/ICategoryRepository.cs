/*
 * Async category store: list all, find by id (possibly null), insert, update and delete.
 */
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface ICategoryRepository
{
    Task<List<Category>> GetAllAsync();
    Task<Category?> GetByIdAsync(int id);
    Task<int> InsertAsync(Category category);
    Task<int> UpdateAsync(Category category);
    Task<int> DeleteAsync(int id);
}
