using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Xunit;
using ZallaNia;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaNia.Tests
{
	// ViewForm をプログラムと同じように作り、protected/private のメンバーをリフレクションで呼ぶ
	public static class Helpers
	{
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		public static object Call(object target, string name, params object[] args)
		{
			Type type = target as Type ?? target.GetType();
			foreach (MethodInfo m in type.GetMethods(All))
			{
				if (m.Name == name && m.GetParameters().Length == args.Length)
				{
					try
					{
						return m.Invoke(target is Type ? null : target, args);
					}
					catch (TargetInvocationException e)
					{
						throw e.InnerException;
					}
				}
			}
			throw new MissingMethodException(type.Name, name);
		}

		public static T Get<T>(object target, string name)
		{
			FieldInfo f = target.GetType().GetField(name, All);
			return (T)(f != null ? f.GetValue(target) : target.GetType().GetProperty(name, All).GetValue(target));
		}

		public static void Set(object target, string name, object value)
		{
			FieldInfo f = target.GetType().GetField(name, All);
			if (f != null)
			{
				f.SetValue(target, value);
			}
			else
			{
				target.GetType().GetProperty(name, All).SetValue(target, value);
			}
		}

		public static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "zallania-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		public static string Image(string dir, string name, int w, int h, Color color)
		{
			string path = Path.Combine(dir, name);
			using (Bitmap bmp = new Bitmap(w, h))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.Clear(color);
				}
				bmp.Save(path, name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
			}
			return path;
		}

		public static ViewForm Open(string path)
		{
			ViewForm form = new ViewForm();
			Call(form, "SetFileName", path);
			return form;
		}
	}
}
