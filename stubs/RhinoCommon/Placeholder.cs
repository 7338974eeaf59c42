namespace Rhino;
