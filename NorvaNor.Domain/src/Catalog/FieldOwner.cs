/*
 * Says which side holds the authoritative value of a catalogue field.
 */
namespace NorvaNor.Domain.Catalog;

/// Website owns it or the ERP owns it (local)

public enum FieldOwner
{
    Website,
    Erp
}
