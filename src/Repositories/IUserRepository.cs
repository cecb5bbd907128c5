/*
 * Async contract for users: lookup by username or id, full listing, insert, update, and targeted
 * last-login and password-hash updates.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Models;

namespace BillingApp.Repositories;

public interface IUserRepository
{
    Task<User?> GetByUsernameAsync(string username);
    Task<User?> GetByIdAsync(int userId);
    Task<List<User>> GetAllUsersAsync();
    Task<int> InsertAsync(User user);
    Task<int> UpdateAsync(User user);
    Task<int> UpdateLastLoginAsync(int userId);
    Task<int> UpdatePasswordHashAsync(int userId, string passwordHash);
}
