/*
 * Declares an order repository that adds no members of its own beyond its SQLiteBaseRepository
 * base.
 */
using System.Data.SQLite;
using Dapper;
using LorroNo.Model;
using LorroNo.Services;
using Newtonsoft.Json;
using SqlMapper = Dapper.SqlMapper;

namespace LorroNo.Repo
{
    public class OrderRepository : SQLiteBaseRepository<OrderModel>
    {
       
    }
}
