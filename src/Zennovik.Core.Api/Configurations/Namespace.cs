namespace Zennovik.Core.Api.Configurations { }
