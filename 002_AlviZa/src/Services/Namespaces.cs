// Namespaces that some files import and that hold no type of their own.
namespace AlviZa.Services.ExceptionServices { }
namespace AlviZa.Services.Models { }
