using BidBoard;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Pdf;
using Microsoft.EntityFrameworkCore;
using SalesLeads;
using Serilog;
using System.Security.Cryptography;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
}
