namespace NorvaNor.Domain.Cash;

/// Un moyen de paiement du référentiel partagé 'cash.payment_methods'

public sealed record PaymentMethod(string Id, string Name, bool Active, bool AsksBankDetails);
