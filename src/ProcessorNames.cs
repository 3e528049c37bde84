namespace Resto.Front.Api.RenvoLor
{
    /// <summary>
    /// Имена скидок и бонусных программ, добавляемых плагином.
    /// ВНИМАНИЕ! При переименовании этих скидок необходимо обновить аналогичные данные в iikoFront/Back
    /// Именно по этим именам в ресторане определяется наличие нужной акции в системе.
    /// </summary>
    public static class ProcessorNames
    {
        /// <summary>
        /// Бонусная скидка, с которой работает плагин
        /// </summary>
        public const string BonusProcessor = "ZenreZaBonus";
        
        /// <summary>
        /// Скидка, содержащая в себе Вашу выгоду
        /// </summary>
        public const string DiscountProcessor = "ZenreZaDiscount";
        
        /// <summary>
        /// Оплата, фиксирующая бонусы / их списание с вашего счета
        /// </summary>
        public const string DepositProcessor = "ZenreZaDeposit";
    }
}
