/*
 * Defines two enums, one of user roles and one of five login results.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace Lorrazo.Data;

public enum Role { Admin, User }
public enum LoginResult { Ok, WrongPassword, UnknownUser, LockedOut, NotVerified }
