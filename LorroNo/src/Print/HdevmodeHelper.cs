/*
 * Stores raw DEVMODE printer-setting bytes as files in a settings folder under the user's
 * Documents (Personal) folder, and reads them back. Saving gives each file a new GUID name and
 * returns that name. The caller keeps the name and later passes it to the load method, which
 * rebuilds the same path and returns the whole file content. LoadDevmodeFromFile only forwards to
 * GetDevmodeFromFile. The Unicode encoding given to the writer and reader affects only string
 * operations, not the raw byte arrays written and read here.
 */
using System;
using System.IO;

namespace LorroNo.Print
{
    /// <summary>
    /// 文件存储hdevmode struct
    /// </summary>
    public class HdevmodeHelper
    {
        /// <summary>
        /// 保存用户的打印设置文件
        /// </summary>
        /// <param name="DevMode">DEVMODE数据</param>
        /// <returns>保存的文件名</returns>
        public static string SaveDevmodeToFile(Byte[] DevMode)
        {
            //用GUID生成文件名,标志与打印用户绑定的打印设置
            string filename = System.Guid.NewGuid().ToString();
            //初始化相对路径
            string relativepath = "/LorroNo/settings/";
            //获得我的文档的绝对路径
            string absolutepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            //绝对文档的绝对路径
            relativepath = (absolutepath + relativepath);
            //目录不存在时则建立
            if (!Directory.Exists(relativepath))
            {
                // CreateDirectory also creates any missing parent folders, so both the LorroNo and
                // settings levels are made in one call.
                Directory.CreateDirectory(relativepath);
            }

            //建立文件流
            using (System.IO.FileStream fs = new System.IO.FileStream(relativepath + filename, System.IO.FileMode.Create))
            using (System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs, System.Text.Encoding.Unicode))
            {
                //将字节写入文件
                bw.Write(DevMode);
                //关闭文件流
                bw.Close();
                //释放文件流资源
                fs.Close();
            }
            //返回文件名
            return filename;
        }

        /// <summary>
        /// 从本地文档获取DEVMODE数据
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <returns>DEVMODE数据</returns>
        public static Byte[] GetDevmodeFromFile(string filename)
        {
            // This must stay identical to the folder used in SaveDevmodeToFile, or saved files
            // will not be found.
            string relativepath = "/LorroNo/settings/";
            // The filename is the GUID string returned by SaveDevmodeToFile, appended to the
            // Documents path plus the settings folder. FileMode.Open throws if that file does not
            // exist.
            filename = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + relativepath + filename;
            //声明一个文件流
            using (System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Open))
            {
                //建立二进制读取器
                System.IO.BinaryReader br = new System.IO.BinaryReader(fs, System.Text.Encoding.Unicode);
                //从文件中取出字节信息
                Byte[] data = br.ReadBytes((int)fs.Length); //利用Length获取长度
                // The cast to int limits the read to files under 2 GB. ReadBytes with the stream
                // length returns the entire file, or fewer bytes if the end is reached first.
                br.Close();
                fs.Close();
                return data;
            }
        }

        /// <summary>
        /// 从本地文档加载设置
        /// </summary>
        /// <param name="filename">保存的文档名</param>
        /// <returns>Devmode字节数组</returns>
        public static Byte[] LoadDevmodeFromFile(string filename)
        {
            // No extra handling: missing files and I/O errors surface as exceptions from
            // GetDevmodeFromFile.
            return HdevmodeHelper.GetDevmodeFromFile(filename);
        }
    }
}
