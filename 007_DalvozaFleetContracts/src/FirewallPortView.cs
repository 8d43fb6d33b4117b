namespace Dalvoza.Fleet.Contracts;
