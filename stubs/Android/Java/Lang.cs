// Stand-in for Java.Lang and Java.IO (Android): the base object, the exceptions the app catches, and
// reflection, which finds no Java classes on this machine (ClassNotFoundException); files with their disk figures.
namespace Java.Lang
{
    public class Object
    {
        public Class Class => new();

        public static explicit operator int(Object value) => throw new InvalidCastException();
    }

    public class String : Object
    {
    }

    public class Integer : Object
    {
        public static Class Type { get; } = new();
    }

    public class Class : Object
    {
        public string CanonicalName => null;

        public static Class FromType(System.Type type) => new();

        public static Class ForName(string className) => throw new ClassNotFoundException(className);

        public Reflect.Method GetMethod(string name, params Class[] parameterTypes) => throw new NoSuchMethodException(name);

        public Reflect.Field GetDeclaredField(string name) => throw new NoSuchFieldException(name);
    }

    public class Exception : System.Exception
    {
        public Exception(string message = null) : base(message)
        {
        }
    }

    public class SecurityException : Exception
    {
    }

    public class ClassNotFoundException : Exception
    {
        public ClassNotFoundException(string className) : base(className)
        {
        }
    }

    public class NoSuchMethodException : Exception
    {
        public NoSuchMethodException(string name) : base(name)
        {
        }
    }

    public class NoSuchFieldException : Exception
    {
        public NoSuchFieldException(string name) : base(name)
        {
        }
    }
}

namespace Java.Lang.Reflect
{
    public class Method : Java.Lang.Object
    {
        public Java.Lang.Object Invoke(Java.Lang.Object receiver, params object[] args) => throw new NotSupportedException();
    }

    public class Field : Java.Lang.Object
    {
        public int GetInt(Java.Lang.Object receiver) => throw new NotSupportedException();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public long TotalSpace => Drive.TotalSize;

        public long FreeSpace => Drive.TotalFreeSpace;

        public long UsableSpace => Drive.AvailableFreeSpace;

        private DriveInfo Drive => new(Directory.CreateDirectory(AbsolutePath).FullName);
    }
}
