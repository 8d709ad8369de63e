/*
 * Single-member enums used as job mapping, node and state codes.
 */
namespace Zennovik.Core.Domain.Enums;

public enum MappingType { Job }

public enum NodeType { Job }

public enum StateCode { Submitted }

public enum StorageProvider { }
