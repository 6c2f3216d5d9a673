namespace MelteNo.Core.Services;
