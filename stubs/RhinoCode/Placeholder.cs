namespace Rhino.Runtime.Code;
