/*
 * Runs SQL statements used by the program against the real database through OrderRepository. Each
 * test instance gets a fresh TaskId that every inserted row carries. Dispose deletes by that
 * TaskId, so tests neither see each other's rows nor leave rows behind. Insert fills every column
 * and checks that exactly one row was written.
 */
using System;
using System.Linq;
using LorroNo.Model;
using LorroNo.Repo;
using Xunit;

namespace LorroNo.Tests
{
    /// <summary>订单表：用 IndexPage、OrderTaskQueue、订单列表中的 SQL 插入、查询和更新状态</summary>
    public class OrderRepositoryTests : IDisposable
    {
        // IndexPage 收到打印指令后插入订单文件
        private const string InsertSql = "insert into \"Order\"(TaskId,FileId,FileName,FileUrl,Copies,Color,Duplex,Status,PrinterIndex,PrinterName,PaperSizeKind,CreateTime,OrderId,PageNum) values(@TaskId,@FileId,@FileName,@FileUrl,@Copies,@Color,@Duplex,@Status,@PrinterIndex,@PrinterName,@PaperSizeKind,@CreateTime,@OrderId,@PageNum)";
        // 订单列表（ControlsStylesDataGrid）按日期和订单号查询
        private const string ListSql = @"select * from ""Order"" 
                              where date(CreateTime) = date(@date1) 
                              and (OrderId like @orderId or @orderId = '') 
                              order by CreateTime desc 
                              limit 100";

        private readonly OrderRepository _repository = new OrderRepository();
        /// <summary>
        /// The id is 32 hex digits without dashes. It also forms OrderId ("ORD" + id), which the
        /// list test searches by.
        /// </summary>
        private readonly string _taskId = Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            OrderRepository.Run("delete from \"Order\" where TaskId = '" + _taskId + "'");
        }

        private OrderModel Insert(string fileName, DateTime createTime, int fileId = 1)
        {
            // CreateTime uses the sortable "s" format (yyyy-MM-ddTHH:mm:ss), which SQLite's date()
            // reads, so the list query can compare days.
            var order = new OrderModel
            {
                TaskId = _taskId,
                FileId = fileId,
                OrderId = "ORD" + _taskId,
                FileName = fileName,
                FileUrl = "https://files.example/" + fileName,
                Copies = 2,
                Color = 1,
                Duplex = 1,
                Status = 16,
                PrinterIndex = "Printer_3",
                PrinterName = "测试打印机",
                PaperSizeKind = "A4",
                CreateTime = createTime.ToString("s"),
                PageNum = 1
            };
            Assert.Equal(1, _repository.Save(order, InsertSql));
            return order;
        }

        [Fact]
        public void EachFileOfATaskIsUpdatedOnItsOwnAsThePrintMonitorDoes()
        {
            OrderModel order = Insert("报告.pdf", DateTime.Now, 1);
            Insert("附件.pdf", DateTime.Now, 2);
            order.PageNum = 12;
            // The WHERE clause matches TaskId, OrderId and FileId, so only file 1 gets PageNum 12
            // and file 2 keeps 1.
            _repository.Update(order, "update \"Order\" set PageNum=@PageNum where TaskId=@TaskId and OrderId=@OrderId and FileId=@FileId");
            // This model has no OrderId and the statement matches on TaskId and FileId only.
            // Status 2 therefore lands on file 1, and file 2 keeps 16.
            _repository.Update(new OrderModel { TaskId = _taskId, FileId = order.FileId, Status = 2 }, "update \"Order\" set Status=@Status where TaskId=@TaskId and FileId=@FileId");

            var saved = _repository.Get<OrderModel>("select * from \"Order\" where TaskId=@taskId order by FileId", new { taskId = _taskId }).ToList();
            Assert.Equal(new[] { 1, 2 }, saved.Select(o => o.FileId));
            Assert.Equal("报告.pdf", saved[0].FileName);
            Assert.Equal("Printer_3", saved[0].PrinterIndex);
            Assert.Equal(2, saved[0].Copies);
            Assert.Equal(12, saved[0].PageNum);
            Assert.Equal(2, saved[0].Status);
            Assert.Equal(1, saved[1].PageNum);
            Assert.Equal(16, saved[1].Status);
        }

        [Fact]
        public void CompletingTheTaskMarksEveryFile()
        {
            Insert("1.jpg", DateTime.Now);
            Insert("2.jpg", DateTime.Now);

            // Matching on TaskId alone sets Status 4096 on both files of the task.
            _repository.Update(new OrderModel { TaskId = _taskId, Status = 4096 }, "update \"Order\" set Status=@Status where TaskId=@TaskId");

            Assert.All(_repository.Get<OrderModel>("select * from \"Order\" where TaskId=@taskId", new { taskId = _taskId }),
                o => Assert.Equal(4096, o.Status));
        }

        [Fact]
        public void OrderListFiltersByDayAndOrderNumber()
        {
            Insert("今天.pdf", DateTime.Now);
            Insert("昨天.pdf", DateTime.Now.AddDays(-1));

            // Ten hex digits from inside the id, wrapped in %, match OrderId. Yesterday's row has
            // the same OrderId but is dropped because date(CreateTime) is not today.
            var today = _repository.Get<OrderModel>(ListSql, new { date1 = DateTime.Today.ToString("yyyy-MM-dd"), orderId = "%" + _taskId.Substring(4, 10) + "%" }).ToList();
            // A pattern that matches nothing gives no rows. An empty orderId would instead turn
            // the filter off through @orderId = ''.
            var other = _repository.Get<OrderModel>(ListSql, new { date1 = DateTime.Today.ToString("yyyy-MM-dd"), orderId = "%不存在的订单%" });

            Assert.Equal("今天.pdf", Assert.Single(today).FileName);
            Assert.Empty(other);
        }
    }
}
